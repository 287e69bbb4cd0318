/*
 * Runs one gateway's session on its control channel through repeated Process calls. Each call,
 * gated by the reconnect retry timer, creates a control channel client through the factory when
 * there is none or the old one dropped. It then sends a login, and later token-update requests,
 * polling their handlers until a result is collected. Token events only change the fields
 * _tokenAction, _hasIncomingTokenDuringRequest and _waitingClaimsTokenUpdate, which the next
 * Process call acts on. Exceptions from requests become timer resets, token refreshes or a
 * never-timeout stop, and Dispose unsubscribes the handlers and disposes the client.
 */
using System.Text.Json;

using Shared.Base.Types;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Extensions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway
{
    /// <summary>
    /// Requests handling for a gateway towards the control channel, like logins. Will handle the request queue,
    /// maintain the request state, and re-login if the the connection is lost.
    /// </summary>
    public class GatewayLogic : IGatewayLogic
    {
        /// <summary>
        /// Process sets this true only after a Success result while the client reports Connected.
        /// It sets it false when a pass fails or throws one of the caught exceptions. Continue and
        /// Aborted results leave it unchanged.
        /// </summary>
        public bool IsConnected { get; private set; } = false;

        /// <summary>
        /// True while not connected, or while a login or token update is still pending.
        /// </summary>
        public bool NeedsUpdate => (!IsConnected || _tokenAction != TokenActions.Nothing);

        private IControlChannelClient? _controlChannelClient;
        private readonly object _controlChannelDisposeLock = new object();
        private IControlChannelRequestHandler? _loginRequestHandler;
        private IControlChannelRequestHandler? _updateTokensRequestHandler;
        /// <summary>
        /// While true, ProcessApis holds back the login. It is set once a claims token refresh has
        /// been requested, and cleared when HandleClaimsTokenUpdated receives a token, when the
        /// session is not found, or on cleanup.
        /// </summary>
        private bool _waitingClaimsTokenUpdate = false;
        /// <summary>
        /// Set by every token event and cleared when a login or update request is built. If it is
        /// still true when that request succeeds, another update follows so the newer tokens reach
        /// the gateway.
        /// </summary>
        private bool _hasIncomingTokenDuringRequest = false;
        /// <summary>
        /// Marks that one ClaimsTokenInvalidException was already answered with a refresh. It is
        /// cleared after every ProcessInternal pass that does not throw, so only two such failures
        /// in a row stop the retries.
        /// </summary>
        private bool _invalidClaimsTokenDetected = false;
        /// <summary>
        /// Starts at Login, so the first pass that reaches a Connected channel logs in.
        /// </summary>
        private TokenActions _tokenAction = TokenActions.Login;

        private readonly ITokenProvider _tokenProvider;
        private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
        private readonly IControlChannelFactory _controlChannelFactory;
        public string GatewayName { get; }

        private readonly RetryTimer _reconnectRetryTimer;

        // Debug info
        private readonly string _siteId;
        private readonly string _debugName;

        public GatewayLogic(string siteId, string gatewayName, string debugName, IControlChannelFactory controlChannelFactory, ITokenProvider tokenProvider, IDeviceClaimsTokenConsumer deviceTokenConsumer, RetryTimer increasingRetryTimer)
        {
            _siteId = siteId;
            GatewayName = gatewayName;
            _debugName = debugName;
            _tokenProvider = tokenProvider;
            _controlChannelFactory = controlChannelFactory;
            _reconnectRetryTimer = increasingRetryTimer;

            // The handlers registered here only change state fields, and the network work happens
            // on the next Process call. CleanUp removes these registrations again.
            _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;

            _deviceTokenConsumer = deviceTokenConsumer;
            _deviceTokenConsumer.DeviceClaimsUpdated += HandleDeviceClaimsTokenUpdated;
        }

        public void ChangeTimeoutBehavior(RetryTimer.Behavior behavior)
        {
            _reconnectRetryTimer.TimeoutBehavior = behavior;
        }

        /// <summary>
        /// Only queues a login for the next Process pass. The existing client and the retry timer
        /// are left as they are.
        /// </summary>
        public void ForceReconnect()
        {
            _tokenAction = TokenActions.Login;
        }

        /// <summary>
        /// Does nothing while no control channel client exists.
        /// </summary>
        public void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames)
        {
            _controlChannelClient?.SendUnreachableSites(siteNames);
        }

        /// <summary>
        /// Called by all three token handlers. Dropping the pending update handler makes the next
        /// update pass build a new request with the newest tokens. A pending Login is kept, because
        /// ProcessApis follows a successful login with an update when the flag set here is still
        /// true.
        /// </summary>
        private void NewTokenArrived()
        {
            _hasIncomingTokenDuringRequest = true;

            _updateTokensRequestHandler = null;

            if (_tokenAction != TokenActions.Login)
            {
                // Change action to update (no matter if it was previously "update" or "nothing")
                _tokenAction = TokenActions.Update;
            }
        }

        private void HandleClaimsTokenUpdated(AuthenticationData? authenticationData)
        {
            if (authenticationData is null)
            {
                return;
            }

            Log.Debug(_debugName.CreateCallerLog($"New claims token [{authenticationData.ClaimsToken.Info.TokenId}] supplied. Will send it."));

            NewTokenArrived();

            // Cleared after NewTokenArrived, which releases a login that was held back for a
            // claims token refresh so it goes out on the next Process pass.
            _waitingClaimsTokenUpdate = false;
        }

        private void HandleEntitlementTokensUpdated(AuthorizationData? authorizationData)
        {
            // The argument is not read. The provider's validity decides, and expired entitlement
            // tokens trigger no update.
            if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return;
            }

            Log.Debug(_debugName.CreateCallerLog($"New entitlement token supplied. Will send it."));

            NewTokenArrived();
        }

        private void HandleDeviceClaimsTokenUpdated (DeviceClaimsToken deviceClaimsToken)
        {
            // Stricter than the entitlement handler: the entitlement tokens must be Valid, not
            // merely not Expired, before device claims are sent.
            if (deviceClaimsToken == null || _tokenProvider.EntitlementTokensValidity != TokenValidity.Valid)
            {
                Log.Debug(_debugName.CreateCallerLog($"Not updating device claims because tokens are not valid yet."));
                return;
            }

            Log.Debug(_debugName.CreateCallerLog("New device claims supplied. Will send it."));
            NewTokenArrived();
        }

        public void Dispose()
        {
            CleanUp();
        }

        private void CleanUp()
        {
            // Unsubscribing stops the providers from calling back into a disposed instance.
            // Setting Nothing at the end leaves NeedsUpdate depending only on IsConnected.
            DisposeControlChannel();

            _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;

            _deviceTokenConsumer.DeviceClaimsUpdated -= HandleDeviceClaimsTokenUpdated;

            _waitingClaimsTokenUpdate = false;
            _tokenAction = TokenActions.Nothing;
        }

        private void DisposeControlChannel()
        {
            // The lock serializes disposal so the same client is not disposed twice by concurrent
            // callers. The handlers are cleared before the null check, so they are dropped even
            // when no client exists, since their results would belong to the old channel.
            lock (_controlChannelDisposeLock)
            {
                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;
                if (_controlChannelClient is null)
                {
                    return;
                }

                Log.Debug(_debugName.CreateCallerLog("Disposing control channel client"));
                // The factory is cleaned up before the client is disposed and the field cleared.
                // The next ProcessInternal pass then creates a new client.
                _controlChannelFactory.CleanUp();
                _controlChannelClient.Dispose();
                _controlChannelClient = null;
            }
        }

        public void Process(Time currentTime)
        {
            // Nothing runs until the retry timer times out, which also limits how often login and
            // update results are polled.
            if (!_reconnectRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // Restarting here means every exit that does not reset the timer, such as a Failed
                // result or an IOException, waits for the next timeout before trying again.
                _reconnectRetryTimer.RestartTimer(dateTime: currentTime, timeoutBehavior: RetryTimer.Behavior.Normal);

                Types.ProcessResult result = ProcessInternal();
                // Reached only when ProcessInternal did not throw, so a later
                // ClaimsTokenInvalidException is treated as the first one again.
                _invalidClaimsTokenDetected = false;
                // Continue, Aborted and Success reset the retry timer. Only Failed falls through
                // to IsConnected = false.
                if (result != Types.ProcessResult.Failed)
                {
                    _reconnectRetryTimer.Reset();
                    if (result == Types.ProcessResult.Success && _controlChannelClient?.Connection == Connection.Connected)
                    {
                        IsConnected = true;
                    }

                    return;
                }
            }
            catch (ClaimsTokenInvalidException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Could not process the claims token. Reason: {e.Message}."));

                // This is a second invalid claims token with no exception-free pass in between.
                if (_invalidClaimsTokenDetected)
                {
                    // To prevent loop when invalid due to revoked or temp disabled(user) or device
                    ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
                }
                else
                {
                    _invalidClaimsTokenDetected = true;
                    Log.Warn(_debugName.CreateCallerLog($"Will try to refresh claims token once."));
                    // Only when the refresh starts is a login queued and held back until
                    // HandleClaimsTokenUpdated delivers the new token. Otherwise the state stays
                    // as it is, and the timer restarted above governs the retry.
                    if (_tokenProvider.RefreshClaimsToken(e.TokenId))
                    {
                        _tokenAction = TokenActions.Login;
                        _waitingClaimsTokenUpdate = true;
                    }
                }
            }
            catch (NewClaimsTokenRequiredException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Rejected the claims token. Reason: {e.Message}. Will try to refresh."));
                // We don't want to wait for the retry interval, as we know we request a new token right away.
                _reconnectRetryTimer.Reset();
                // The login is queued and held back for the new claims token only when
                // UpdateTokenId returns true.
                if (_tokenProvider.UpdateTokenId(e.TokenId, 0))
                {
                    _tokenAction = TokenActions.Login;
                    _waitingClaimsTokenUpdate = true;
                }
            }
            catch (NewEntitlementTokenRequiredException e)
            {
                // Happens if we get NewEntitlementTokenRequired on device-login because of the user privledges being changed (e.g. the site configuration was changed in the controller).
                // Or if the user has been logged out by the appliance admin.
                Log.Warn(_debugName.CreateCallerLog($"Rejected the entitlement token. Reason: '{e.Message}."));
                _reconnectRetryTimer.Reset();
                // _tokenAction is left unchanged here. New entitlement tokens arrive through
                // HandleEntitlementTokensUpdated, which queues an update or keeps a pending login.
                _tokenProvider.UpdateTokenId(e.TokenId, 0);
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error(_debugName.CreateCallerLog($"Incompatible API version '{e.Message}'."));
                // Can not recover from incompatible API versions, so never try to reconnect. The user should re-install the client or the site doesn't have a valid .cac bundle.
                ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
            }
            catch (SessionNotFoundException)
            {
                Log.Warn(_debugName.CreateCallerLog($"Session not found."));
                _reconnectRetryTimer.Reset();
                // A lost session needs a full login with the current tokens, so any wait for a
                // claims token refresh is dropped.
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = false;
            }
            catch (IOException e)
            {
                // Network failures are only logged. The timer restarted above spaces out the
                // retry.
                Log.Warn(_debugName.CreateCallerLog($"Connection/request failed. Reason: '{e.Message}'."));
            }
            catch (Exception e) when (e is InvalidDeviceClaimsException || e is OperationFailedException)
            {
                Log.Error(_debugName.CreateCallerLog($"Connection to failed due to '{e.Message}'."));
            }

            // Reached after a Failed result and after every caught exception. Exception types not
            // caught above propagate to the caller with the timer already restarted.
            IsConnected = false;
        }

        private Types.ProcessResult ProcessInternal()
        {
            // If either token set has expired, no connection is attempted and the pass counts as
            // Failed.
            if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired ||
                _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return Types.ProcessResult.Failed;
            }

            // A client reporting Disconnected is discarded here so the block below replaces it in
            // the same pass.
            if (_controlChannelClient != null && _controlChannelClient.Connection == Connection.Disconnected)
            {
                Log.Warn(_debugName.CreateCallerLog($"Gateway connection is lost. Will reconnect."));
                DisposeControlChannel();
            }

            if (_controlChannelClient is null)
            {
                Log.Info(_debugName.CreateCallerLog($"Creating a new connection."));
                IControlChannelClient newClient;

                try
                {
                    // The factory receives this instance. An IOException fails the pass and leaves
                    // _controlChannelClient null, so the next pass tries again.
                    newClient = _controlChannelFactory.CreateControlChannelClient(this);
                }
                catch (IOException e)
                {
                    Log.Error(_debugName.CreateCallerLog($"Connection problem with reason: {e.Message}."));
                    return Types.ProcessResult.Failed;
                }

                _controlChannelClient = newClient;

                // Clear any pending request-handlers in case we just created a new control channel client
                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;

                // A new channel has no session, so the next step must be a login, whatever action
                // was pending before.
                _tokenAction = TokenActions.Login;
            }

            return ProcessApis(_controlChannelClient);

        }

        private bool ControlChannelConnected()
        {
            return _controlChannelClient != null && _controlChannelClient.Connection == Connection.Connected;
        }

        private Types.ProcessResult ProcessApis(IControlChannelClient controlChannelClient)
        {
            // The login is sent only while the channel reports Connected and no claims token
            // refresh is awaited. If neither block below runs, the pass returns Success without
            // sending a request.
            if (ControlChannelConnected() && _tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
            {
                Types.ProcessResult loginResult = HandleLoginRequest(controlChannelClient);
                // Aborted, which means an expired entitlement token, skips the result handling but
                // continues below like Success. Continue and Failed return at once with Login
                // still pending.
                if (loginResult != Types.ProcessResult.Aborted)
                {
                    if (loginResult == Types.ProcessResult.Failed)
                    {
                        Log.Info(_debugName.CreateCallerLog($"Rejected the login request."));
                    }

                    if (loginResult != Types.ProcessResult.Success)
                    {
                        return loginResult;
                    } // Else we are successfully logged in.

                    Log.Info(_debugName.CreateCallerLog($"Successfully logged in."));
                }


                // Tokens that arrived after the login request was built are sent with an update in
                // this same pass. Otherwise the work is done.
                if (!_hasIncomingTokenDuringRequest)
                {
                    _tokenAction = TokenActions.Nothing;
                    return loginResult;
                }

                _tokenAction = TokenActions.Update;
            }

            if (ControlChannelConnected() && _tokenAction == TokenActions.Update)
            {
                Types.ProcessResult updateResult = HandleUpdateTokensRequest(controlChannelClient);
                // Aborted means there was no token left to send, so the update is dropped by
                // setting Nothing below.
                if (updateResult != Types.ProcessResult.Aborted)
                {
                    if (updateResult == Types.ProcessResult.Failed)
                    {
                        Log.Info(_debugName.CreateCallerLog($"Rejected the update-tokens request."));
                    }

                    if (updateResult != Types.ProcessResult.Success)
                    {
                        return updateResult;
                    }

                    Log.Info(_debugName.CreateCallerLog($"Successfully updated tokens."));

                    // A token arrived while this update was outstanding. Update stays set so the
                    // next pass sends another one.
                    if (_hasIncomingTokenDuringRequest)
                    {
                        return Types.ProcessResult.Continue;
                    } // Else, done.
                }

                _tokenAction = TokenActions.Nothing;
            }

            // Also returned when no request was needed or the channel is not yet Connected.
            // Process marks the gateway connected only if the channel is Connected.
            return Types.ProcessResult.Success;
        }

        private Types.ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
        {
            // Abort if the entitlement token has expired
            EntitlementTokenInfo? entitlementTokenInfo = _tokenProvider.GetEntitlementToken(_siteId)?.TokenInfo;
            // Example: an ExpirationTime one minute before DateTime.Now aborts the login, resets
            // the timer and asks the provider to update that token id. A missing token, or one
            // without an expiration time, does not abort.
            if (entitlementTokenInfo?.ExpirationTime is { } expirationTime && expirationTime < DateTime.Now)
            {
                Log.Warn(_debugName.CreateCallerLog($"Entitlement Token has expired. Will renew."));
                _reconnectRetryTimer.Reset();
                _tokenProvider.UpdateTokenId(entitlementTokenInfo.Value.TokenId, 0);
                return Types.ProcessResult.Aborted;
            }

            // Create login request if necessary
            if (_loginRequestHandler is null)
            {
                // With no claims token there is nothing to log in with, so Continue leaves the
                // login pending for a later pass.
                if (!CreateLoginRequest(controlChannelClient, out _loginRequestHandler))
                {
                    return Types.ProcessResult.Continue;
                }
            }

            // While the result has not been collected, the handler is kept and the same request is
            // checked again on the next pass.
            if (!_loginRequestHandler.ResultCollected())
            {
                return Types.ProcessResult.Continue;
            }

            // The field is cleared before the result is read, so a failed login is retried with a
            // new request.
            IControlChannelRequestHandler loginRequestHandler = _loginRequestHandler;
            _loginRequestHandler = null;

            return loginRequestHandler.GetResult() ? Types.ProcessResult.Success : Types.ProcessResult.Failed;
        }

        private bool CreateLoginRequest(IControlChannelClient controlChannelClient, out IControlChannelRequestHandler? requestHandler)
        {
            requestHandler = null;
            ClaimsToken? claimsToken = _tokenProvider.ClaimsToken;
            DeviceClaimsToken? deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            EntitlementToken? entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);
            // Only the claims token is required. The device claims token and the entitlement token
            // may be null and are passed on as they are.
            if (claimsToken == null)
            {
                _loginRequestHandler = null;
                return false;
            }

            Log.Info(_debugName.CreateCallerLog($"Logging in."));
            // Cleared just before the request is built, so only tokens arriving after this point
            // trigger the follow-up update in ProcessApis.
            _hasIncomingTokenDuringRequest = false;

            requestHandler = controlChannelClient.BeginLogin(claimsToken, deviceClaimsToken, entitlementToken);
            return true;
        }

        private Types.ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
        {
            if (_updateTokensRequestHandler is null)
            {
                if (!CreateTokenUpdateRequest(controlChannelClient, out _updateTokensRequestHandler))
                {
                    // Unlike the login, having nothing to send aborts the update instead of
                    // leaving it pending.
                    return Types.ProcessResult.Aborted;
                }
            }

            if (!_updateTokensRequestHandler.ResultCollected())
            {
                return Types.ProcessResult.Continue;
            }

            IControlChannelRequestHandler updateTokensRequestHandler = _updateTokensRequestHandler;
            _updateTokensRequestHandler = null;

            return updateTokensRequestHandler.GetResult() ? Types.ProcessResult.Success : Types.ProcessResult.Failed;
        }

        private bool CreateTokenUpdateRequest(IControlChannelClient controlChannelClient, out IControlChannelRequestHandler? requestHandler)
        {
            requestHandler = null;
            // Expired tokens are replaced by null, so the update carries only unexpired tokens.
            // The request is skipped only when all three are null.
            ClaimsToken? claimsToken = (_tokenProvider.ClaimsTokenValidity != TokenValidity.Expired) ? _tokenProvider.ClaimsToken : null;
            DeviceClaimsToken? deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            EntitlementToken? entitlementToken = (_tokenProvider.EntitlementTokensValidity != TokenValidity.Expired) ? _tokenProvider.GetEntitlementToken(_siteId) : null;
            if (claimsToken == null && deviceClaimsToken == null && entitlementToken == null)
            {
                _updateTokensRequestHandler = null;
                return false;
            }

            Log.Info(_debugName.CreateCallerLog($"Updating tokens."));
            _hasIncomingTokenDuringRequest = false;

            requestHandler = controlChannelClient.BeginUpdateTokens(claimsToken, deviceClaimsToken, entitlementToken);

            return true;
        }

        /// <summary>
        /// Nothing means no request is pending. Login means a login must be sent before anything
        /// else. Update means an update-tokens request must be sent on the current session.
        /// </summary>
        private enum TokenActions
        {
            Nothing,
            Login,
            Update
        }
    }
}
