/*
 * Sends login, token-update and unreachable-site requests to a gateway over a StreamJsonRpc
 * connection, returning a request handler at once while the call finishes in the background. Each
 * public request method builds a contract, and RequestWithTaskAsync stamps it with the API version
 * and starts the call under a timeout. A continuation then passes the finished task through
 * ContinueTaskResult to the callback the handler creates. Errors are turned into domain exceptions
 * by ConvertFromErrorCode, which attaches the token ids remembered from the latest login or
 * update. Connection moves to Disconnected when the RPC layer reports a disconnect or the client
 * is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    ///     Client control channel in JSON-RPC.
    /// </summary>
    public class ControlChannelClient : IControlChannelClient, IDisposable
    {
        /// <summary>
        /// Owned by this client: Dispose disposes it.
        /// </summary>
        private readonly JsonRpc _rpc;

        /// <summary>
        ///     API version.
        /// </summary>
        private readonly int _apiVersion;

        /// <summary>
        ///     Name for debugging purposes.
        /// </summary>
        private readonly string _debugName;

        /// <summary>
        ///     Client claims token id.
        /// </summary>
        private string _claimsTokenId;

        /// <summary>
        ///     Client entitlement token id.
        /// </summary>
        private string _entitlementTokenId;

        /// <summary>
        ///     Does connection exist.
        /// </summary>
        public Connection Connection { get; private set; }

        /// <summary>
        /// Connection is set to Connected without checking the rpc. Only the Disconnected
        /// subscription, or Dispose, ever moves it to Disconnected.
        /// </summary>
        public ControlChannelClient(JsonRpc rpc, int apiVersion, string debugName)
        {
            Connection = Connection.Connected;
            _apiVersion = apiVersion;
            _debugName = debugName;
            _rpc = rpc;
            _rpc.Disconnected += HandleDisconnect;
        }

        /// <summary>
        /// Unsubscribing before disposing means the direct call below is the only run of
        /// HandleDisconnect on this path. Its null args skip the reason logging and just mark the
        /// client Disconnected.
        /// </summary>
        public void Dispose()
        {
            _rpc.Disconnected -= HandleDisconnect;
            _rpc.Dispose();
            HandleDisconnect(null, null);
        }

        /// <summary>
        ///     Requests the server to authenticate client with a token, if token is valid it automatically set
        ///     entitlements. If login requires remedy action control channel returns responsible DTO.
        /// </summary>
        /// <param name="claimsToken"></param>
        /// <param name="deviceClaimsToken"></param>
        /// <param name="entitlementToken"></param>
        public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
        {
            Log.Info(_debugName.CreateCallerLog($"Begin login request with '{claimsToken.Info.TokenId}'."));
            // Both ids are stored before the request starts, so an error mapped in
            // ConvertFromErrorCode can name the token that was rejected.
            _claimsTokenId = claimsToken.Info.TokenId;
            _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
            var handler = new ControlChannelRequestHandler(_debugName);
            var data = new AuthTokenContract
            {
                ClaimsToken = claimsToken.Token,
                UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                EntitlementToken = entitlementToken.Raw
            };

            // Exceptions thrown while starting the call propagate out of BeginLogin. Only failures
            // of the running task reach the handler.
            var requestTask = RequestWithTaskAsync<bool, AuthTokenContract>("login", data);
            // TaskContinuationOptions.None runs this for success, fault and cancellation alike.
            // The handler's callback is created only when the task has completed.
            requestTask.ContinueWith(_ => ContinueTaskResult(requestTask, handler.CreateRequest(), "Login"), System.Threading.CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            return handler;
        }

        /// <summary>
        ///     Update claims or entitlement token.
        /// </summary>
        /// <param name="claimsToken"></param>
        /// <param name="deviceClaimsToken"></param>
        /// <param name="entitlementToken"></param>
        public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
        {
            Log.Debug(_debugName.CreateCallerLog("Begin update-tokens request."));

            // A null token leaves the previously stored id in place, so later errors still report
            // the last known id. The matching contract field is sent as null.
            if (claimsToken != null)
            {
                _claimsTokenId = claimsToken.Info.TokenId;
            }

            if (entitlementToken != null)
            {
                _entitlementTokenId = entitlementToken.TokenInfo.TokenId;
            }

            var handler = new ControlChannelRequestHandler(_debugName);
            var data = new AuthTokenContract
            {
                ClaimsToken = claimsToken?.Token,
                UntrustedClaimsToken =  deviceClaimsToken == null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
                EntitlementToken = entitlementToken?.Raw
            };

            var requestTask = RequestWithTaskAsync<bool, AuthTokenContract>("update-tokens", data);
            requestTask.ContinueWith(_ => ContinueTaskResult(requestTask, handler.CreateRequest(), "UpdateTokens"), System.Threading.CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            return handler;
        }

        /// <summary>
        /// The sites are sent as the lazy enumerable that was passed in, and no token ids are
        /// touched.
        /// </summary>
        public IControlChannelRequestHandler SendUnreachableSites(IEnumerable<string> siteNames)
        {
            Log.Debug(_debugName.CreateCallerLog("Begin send unreachable sites request."));

            var data = new UnreachableSitesContract
            {
                Sites = siteNames
            };

            var handler = new ControlChannelRequestHandler(_debugName);

            var requestTask = RequestWithTaskAsync<bool, UnreachableSitesContract>("unreachable-sites", data);
            requestTask.ContinueWith(_ => ContinueTaskResult(requestTask, handler.CreateRequest(), "UnreachableSites"), System.Threading.CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            return handler;
        }

        /// <summary>
        /// Runs only after the task has completed, so reading Result does not block. The first
        /// inner exception of a fault is mapped through ConvertFromErrorCode. A cancellation, such
        /// as the timeout below firing, becomes a bare IOException, and success passes the result
        /// unchanged.
        /// </summary>
        private void ContinueTaskResult<T>(Task<T> task, Action<AsyncRequestResult<T>, string> callback, string requesterName)
        {
            if (task.IsFaulted)
            {
                var exception = task.Exception.InnerException ?? task.Exception;
                callback.Invoke(new AsyncRequestResult<T>(default(T), ConvertFromErrorCode(exception)), requesterName);
            }
            else if (task.IsCanceled)
            {
                callback.Invoke(new AsyncRequestResult<T>(default(T), new IOException()), requesterName);
            }
            else
            {
                var result = task.Result;
                callback.Invoke(new AsyncRequestResult<T>(result), requesterName);
            }
        }

        private Task<T> RequestWithTaskAsync<T, TD>(string method, TD data) where TD : IGatewayContract
        {
            // Sets Version on the caller's contract object itself.
            data.Version = _apiVersion;

            try
            {
                var cts = CommunicationHelper.GetTimeoutTokenSource();
                // WithCancellation lets the returned task end as canceled when the timeout fires,
                // even if the RPC call has not yet reacted to the token.
                var task = _rpc.InvokeWithParameterObjectAsync<T>(method, data, cts.Token).WithCancellation(cts.Token);
                // Disposes the timeout source once the task ends in any state.
                task.ContinueWith(_ => cts.Dispose(), TaskScheduler.Default);
                return task;
            }
            catch (RpcException e)
            {
                throw ConvertFromErrorCode(e);
            }
            catch (Exception e) when (e is IOException || e is TaskCanceledException || e is AggregateException)
            {
                throw new IOException(e.Message);
            }
        }

        /// <summary>
        /// Remote errors are mapped by their numeric code. A lost connection becomes an IOException
        /// with no message, and anything else is wrapped in an IOException. Example: a
        /// RemoteInvocationException with ErrorCode 5 casts to ClaimsTokenExpired and yields
        /// NewClaimsTokenRequiredException carrying _claimsTokenId.
        /// </summary>
        private Exception ConvertFromErrorCode(Exception e)
        {
            if (e is RpcException re)
            {
                return ConvertFromErrorCode((ControlChannelErrorCodes)re.RpcError.Code, re);
            }

            if (e is RemoteInvocationException remoteException)
            {
                return ConvertFromErrorCode((ControlChannelErrorCodes)remoteException.ErrorCode, remoteException);
            }

            if (e is ConnectionLostException)
            {
                return new IOException();
            }

            return new IOException(e.Message, e);
        }

        private Exception ConvertFromErrorCode(ControlChannelErrorCodes code, Exception e)
        {
            // InvalidMessage (2) and any number outside the enum fall through to the default case.
            switch (code)
            {
                case ControlChannelErrorCodes.NoSession:
                    return new SessionNotFoundException();

                case ControlChannelErrorCodes.ClaimsTokenInvalid:
                    return new ClaimsTokenInvalidException(code.ToString(), e, _claimsTokenId);

                case ControlChannelErrorCodes.ClaimsTokenExpired:
                case ControlChannelErrorCodes.ClaimsTokenRevoked:
                    return new NewClaimsTokenRequiredException(code.ToString(), e, _claimsTokenId);

                case ControlChannelErrorCodes.EntitlementTokenInvalid:
                case ControlChannelErrorCodes.EntitlementTokenExpired:
                case ControlChannelErrorCodes.EntitlementTokenRevoked:
                    return new NewEntitlementTokenRequiredException(code.ToString(), e, _entitlementTokenId);

                case ControlChannelErrorCodes.UntrustedClaimsTokenInvalid:
                    Log.Warn(_debugName.CreateCallerLog("Gateway did not accept the device claims."));
                    return new InvalidDeviceClaimsException(code.ToString(), e);

                case ControlChannelErrorCodes.ServerError:
                    return new OperationFailedException(_debugName.CreateCallerLog($"Internal Server Error on gateway. {e.Message}."), e);

                default:
                    return new OperationFailedException(_debugName.CreateCallerLog($"Something is not right. {e.Message}."), e);
            }
        }

        /// <summary>
        /// args is null when called from Dispose. A stream error is logged at Debug level and any
        /// other reason at Warn.
        /// </summary>
        private void HandleDisconnect(object sender, JsonRpcDisconnectedEventArgs args)
        {
            Log.Debug(_debugName.CreateCallerLog("Control channel is disconnected."));
            if (args != null)
            {
                var message = $"Lost JSON-RPC connection: '{args.Description}' ('{args.Reason}')";
                if (args.Reason == DisconnectedReason.StreamError)
                {
                    Log.Debug(message);
                }
                else
                {
                    Log.Warn(message);
                }
            }

            Connection = Connection.Disconnected;
        }

        /// <summary>
        /// Values are cast directly from the wire error code, so each number must stay matched to
        /// the gateway's meaning.
        /// </summary>
        private enum ControlChannelErrorCodes
        {
            NoSession = 0,
            ServerError = 1,
            InvalidMessage = 2,
            ClaimsTokenInvalid = 3,
            EntitlementTokenInvalid = 4,
            ClaimsTokenExpired = 5,
            EntitlementTokenExpired = 6,
            EntitlementTokenRevoked = 7,
            ClaimsTokenRevoked = 8,
            UntrustedClaimsTokenInvalid = 9
        }
    }
}
