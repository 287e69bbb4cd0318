/*
 * Wraps a JSON-RPC link to the VPN driver. Outgoing calls such as deploy, undeploy, disconnect,
 * log level and send-to go out through SendNotification or one of the SendRequest overloads on a
 * VpnRpc. The VpnDriverRpcService built with this instance calls back into the public Handle*
 * methods, and those raise the matching events. Transport failures (IOException,
 * TaskCanceledException, AggregateException) mark the link Disconnected and are rethrown as
 * IOException, while remote errors are raised through OnError. When the multi-user filter loads at
 * construction, a mapping for the first site's allocated IPv4 is added after deploy and removed on
 * undeploy, close or disconnect.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication.Rpc;
using Shared.Utility;
using Json = Shared.Utility.Json;
using Shared.Service.Interfaces;
using Shared.Ssl;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverCommunication
    {
        /// <summary>
        /// Set once in the constructor, and true only when shim_mum_enable returns OK; it gates
        /// every multi-user mapping call below.
        /// </summary>
        private readonly bool _isMultiClient;

        private readonly VpnRpc _rpc;

        public VpnDriverCommunication(ITextCommunicationFactory vpnDriverCommunicationFactory)
        {
            // The service gets this instance so that calls arriving from the driver reach the
            // Handle* methods of this class.
            var vpnDriverRpcService = new VpnDriverRpcService(this);
            _rpc = new VpnRpc(vpnDriverRpcService, vpnDriverCommunicationFactory);
            // A dropped transport runs HandleDisconnect, so listeners see Disconnected and the
            // multi-user mapping is removed.
            _rpc.OnDisconnected += HandleDisconnect;
            var status = SslWrapper.shim_mum_enable();
            if (status == SslWrapper.ShimMumResult.OK)
            {
                _isMultiClient = true;
                Log.Info("Multi-user mode enabled");
            }
            else
            {
                // NO_DLL means no multi-user install is present, so only other failure codes are
                // warned about; in every non-OK case the instance stays single-user.
                if (status != SslWrapper.ShimMumResult.NO_DLL)
                {
                    Log.Warn($"Multi-user install found, but filter failed to load, error={status}");
                }
            }
        }

        public delegate void PauseOrResumeDelegate(bool pause);
        public delegate void NetworkIdleStatusDelegate(uint secondsIdle);
        public event ErrorDelegate OnError;
        public event SiteStatusChangedDelegate OnSiteStatusChanged;
        public event CommunicationStatusChangedDelegate OnStatusChanged;
        public event ControlChannelMessageReceivedDelegate OnSendToMessageReceived;
        public event ControlChannelErrorReceivedDelegate OnSendToErrorReceived;
        public event PauseOrResumeDelegate OnPauseOrResumeReceived;
        public event NetworkIdleStatusDelegate OnNetworkIdleStatusReceived;

        public void HandlePauseResume(bool pause)
        {
            var pauseOrResume = pause ? "Pause" : "Resume";
            Log.Info($"'{pauseOrResume}' received from the driver.");
            OnPauseOrResumeReceived?.Invoke(pause);
        }

        public void HandleNetworkIdleStatus(uint secondsIdle)
        {
            Log.Debug($"Network being idle for {secondsIdle} seconds received from the driver.");
            OnNetworkIdleStatusReceived?.Invoke(secondsIdle);
        }

        public void Connect()
        {
            // If _rpc.Connect throws, the exception propagates and neither the Connected status
            // nor the hello happens.
            _rpc.Connect();

            SetStatus(VpnDriverCommunicationStatus.Connected);
            // HandleHello swallows an IOException, so a failed hello only logs a warning, although
            // SendNotification has already reported Disconnected by then.
            HandleHello();
        }

        void MumRemoveMapping()
        {
            if (_isMultiClient)
            {
                Log.Info("Removing multi-user mapping");
                SslWrapper.shim_mum_remove_mapping();
            }
        }

        void MumAddMapping(string? ip)
        {
            if (_isMultiClient && ip != null)
            {
                Log.Info($"Adding multi-user mapping for {ip}");
                SslWrapper.shim_mum_add_mapping(ip);
            }
        }

        public void Close()
        {
            // Reports Disconnected and removes the mapping before closing the RPC; the removal
            // below then runs a second time.
            HandleDisconnect();
            _rpc.Close();
            MumRemoveMapping();
        }

        public void Deploy(SiteConfig siteConfig)
        {
            Log.Trace("deploy");
            // The mapping is added only after the request returns, so a thrown request leaves no
            // mapping; only the first site's address is mapped.
            SendRequest("deploy", siteConfig);
            MumAddMapping(siteConfig.Sites[0].AllocatedIpv4);
        }

        public void UnDeploy()
        {
            Log.Trace("undeploy");
            SendNotification("undeploy");
            MumRemoveMapping();
        }

        public void Disconnect(DisconnectedGateway disconnectedGateway)
        {
            Log.Trace("disconnect");
            SendNotification("disconnect", disconnectedGateway);
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            Log.Trace("setloglevel");
            var logLevelString = logLevel.ToString();
            // The driver answers with an int status where 0 is success; a
            // RemoteInvocationException becomes default(int), which is 0, in SendRequest<T>, so
            // that error reaches OnError instead of being thrown here.
            var response = SendRequest<int>("setloglevel", logLevelString);
            if (response != 0)
            {
                throw new OperationFailedException("Couldn't set loglevel");
            }
        }

        public void LogExtraInfo()
        {
            Log.Trace("log-extra-info");
            // Request extra info from the driver, but limit the amount of time we wait
            // for the answer.
            try
            {
                // The 1000 ms timeout bounds the wait, and any failure, including an RpcException
                // from a remote error, is only logged.
                SendRequest("log-extra-info", null, 1000);
            }
            catch (Exception)
            {
                Log.Warn($"Failed to request logging of extra information.");
            }
        }

        void HandleDisconnect()
        {
            SetStatus(VpnDriverCommunicationStatus.Disconnected);
            MumRemoveMapping();
        }

        void SetStatus(VpnDriverCommunicationStatus status)
        {
            NotifyOnStatusChanged(status);
        }

        /// <summary>
        /// Notifications expect no reply; on a transport failure the link is marked Disconnected
        /// and an IOException carrying only the original message is thrown.
        /// </summary>
        void SendNotification(string method, object parameter = null)
        {
            try
            {
                _rpc.Notification(method, parameter);
            }
            catch (Exception exception) when (exception is IOException or TaskCanceledException or AggregateException)
            {
                HandleDisconnect();
                throw new IOException(exception.Message);
            }
        }

        /// <summary>
        /// Catch filters run in order: an AggregateException wrapping a remote error takes the
        /// first branch, and only other AggregateExceptions, IOException and TaskCanceledException
        /// close the RPC and become IOException.
        /// </summary>
        void SendRequest(string method, object? parameters, int? timeoutMilliseconds = null)
        {
            try
            {
                _rpc.Request(method, parameters, timeoutMilliseconds);
            }
            catch (AggregateException exception) when (exception.InnerException is RemoteInvocationException innerException)
            {
                // The remote error code is cast directly to VpnErrorCode before listeners see it,
                // and the same code and message go into the thrown RpcError.
                HandleError((VpnErrorCode)innerException.ErrorCode, innerException.Message);

                var error = new RpcError
                {
                    Code = innerException.ErrorCode,
                    Message = innerException.Message
                };

                throw new RpcException(error);
            }
            catch (Exception exception) when (exception is IOException or TaskCanceledException or AggregateException)
            {
                _rpc?.Close();
                HandleDisconnect();
                throw new IOException(exception.Message);
            }
        }

        /// <summary>
        /// This typed overload catches the remote error unwrapped, reports it and returns
        /// default(T) instead of throwing; unlike the untyped overload, a transport failure here
        /// does not close the RPC.
        /// </summary>
        T SendRequest<T>(string method, params object[] parameters)
        {
            try
            {
                return _rpc.Request<T>(method, parameters);
            }
            catch (RemoteInvocationException exception)
            {
                HandleError((VpnErrorCode)exception.ErrorCode, exception.Message);
                return default(T);
            }
            catch (Exception exception) when (exception is IOException or TaskCanceledException or AggregateException)
            {
                HandleDisconnect();
                throw new IOException(exception.Message);
            }
        }

        public void HandleOnLogDelegate(string logMessage)
        {
            Log.Debug($"Log:{logMessage}");
        }

        public void HandleError(VpnErrorCode vpnErrorCode, string message)
        {
            OnError?.Invoke(vpnErrorCode, message);
        }

        /// <summary>
        /// Serialization for the log runs only when debug logging is enabled, and the site
        /// dictionary is wrapped in a Sites object before listeners see it.
        /// </summary>
        public void HandleOnStatusDelegate(System.Collections.Generic.Dictionary<string, SiteStatus>? sites, string ip4, string ip6)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"OnStatus: '{Json.Serializer.ToJson(sites)}'");
            }
            NotifyOnSiteStatusesChanged(new Sites.Types.Sites(sites), ip4, ip6);
        }

        public void SendToMessage(VpnDriverControlChannelMessageContract contract)
        {
            if (Log.IsTraceEnabled)
            {
                Log.Trace($"'{Json.Serializer.ToJson(contract)}'");
            }
            // Every outgoing control-channel message gets the same fixed Id, overwriting whatever
            // the caller set.
            contract.Id = "staticid";
            SendNotification("send-to", contract);
        }

        public void HandleOnSendToMessage(string id, string? siteId, object message)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"'{id}', '{siteId}', '{Json.Serializer.ToJson(message)}'");
            }
            // The id is only logged; subscribers receive just the site id and the message.
            OnSendToMessageReceived?.Invoke(siteId, message);
        }

        public void HandleOnSendToError(string id, string siteId)
        {
            Log.Debug($"'{id}', '{siteId}'");
            OnSendToErrorReceived?.Invoke(siteId);
        }

        public void HandleHello()
        {
            try
            {
                // Any IOException here has already marked the link Disconnected, and it is logged
                // rather than passed on.
                SendNotification("hello");
            }
            catch (IOException exception)
            {
                Log.Warn($"Unable to send notification '{exception.Message}'");
            }
        }

        void NotifyOnSiteStatusesChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        }

        void NotifyOnStatusChanged(VpnDriverCommunicationStatus status)
        {
            OnStatusChanged?.Invoke(status);
        }
    }
}
