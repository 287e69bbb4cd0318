/*
 * Represents one connected UI. It builds the incoming service and the outgoing contract logic
 * around a shared per-connection GUID, runs JSON-RPC over a newline-delimited text stream, and
 * reports the end of the connection through OnDisconnect. Callers subscribe to OnDisconnect, call
 * Start to begin reading requests, and call Dispose to release the logic objects and the RPC
 * connection.
 */
using System;
using System.Diagnostics;
using Shared.Debug;
using StreamJsonRpc;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.Logic.Components.Ui;
using Shared.Communication.Rpc.Factory;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    /// <summary>
    /// A UI that has been connected. Talks the Empower RPC contract using JSON.
    /// </summary>
    public class EmpowerLiveApp : IDisposable
    {
        private readonly JsonRpc _jsonRpc;
        private readonly EmpowerIncomingContractLogic _incomingContractLogic;
        private readonly EmpowerOutgoingContractLogic _outgoingContractLogic;

        public bool IsMainConnection { get; }
        private object JsonRpcService { get; }

        public event Action? OnDisconnect;

        public EmpowerLiveApp(ITextMessageCommunication communication, StatusProvider statusProvider, bool isMainConnection, bool isWeb)
        {
            // A fresh GUID per connection, passed to both the RPC service and the outgoing logic
            // so they share one context.
            var userContext = Guid.NewGuid();
            IsMainConnection = isMainConnection;

            _incomingContractLogic = new EmpowerIncomingContractLogic(statusProvider);
            JsonRpcService = new EmpowerRpcService(statusProvider, _incomingContractLogic, isMainConnection, isWeb, userContext);

            var stream = communication.AsStream("EmpowerRpc");
            var jsonRpcMessageHandler = new NewLineDelimitedMessageHandlerWrapper(stream, stream, new SystemTextJsonFormatter());

            // UntrustedData limits how exception data received from the peer is deserialized, and
            // the subclass strips exception data from the error responses it sends back.
            _jsonRpc = new NoStackTraceJsonRpc(jsonRpcMessageHandler, JsonRpcService)
            {
                ExceptionOptions = ExceptionSettings.UntrustedData,
                TraceSource = LogTraceSourceCreator.CreateDefaultTraceSource("Empower")
            };
            _jsonRpc.Disconnected += JsonRpcOnDisconnected;

            var empowerContractSender = new EmpowerContractSender(_jsonRpc);
            _outgoingContractLogic = new EmpowerOutgoingContractLogic(statusProvider, empowerContractSender, userContext);
        }

        private void JsonRpcOnDisconnected(object? sender, JsonRpcDisconnectedEventArgs? args)
        {
            // Stream errors and local disposal count as ordinary ends and get no warning; every
            // disconnect, even with null args, still raises OnDisconnect.
            if (args != null && args.Reason is not (DisconnectedReason.StreamError or DisconnectedReason.LocallyDisposed))
            {
                Log.Warn($"UI JSON-RPC connection has failed: '{args.Description}' ('{args.Reason}')");
            }
            OnDisconnect?.Invoke();
        }

        public void Start()
        {
            _jsonRpc.StartListening();
        }

        public void Dispose()
        {
            // Both contract logic objects are disposed before the JSON-RPC connection, which the
            // outgoing logic sends through.
            _incomingContractLogic.Dispose();
            _outgoingContractLogic.Dispose();
            _jsonRpc.Dispose();
        }
    }
}
