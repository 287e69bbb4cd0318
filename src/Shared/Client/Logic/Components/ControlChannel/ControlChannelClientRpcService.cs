/*
 * Exposes the JSON-RPC methods the gateway calls on the client and forwards each to an
 * IControlChannelRemedyEvents receiver. Most methods take the raw params as a JsonNode and turn it
 * into a contract through ConvertToContract, which rejects a null result with an InvalidRequest
 * error. Each then builds a typed remedy or notification object and calls the matching receiver
 * method. ControlChannelReceiver is one such receiver. Remedy prompts go to a remedy consumer with
 * one shared property object, and token notifications update the token provider. App updates
 * rebuild the site's app list from its entitlement, and log requests run on a background task
 * whose result is handed to the token provider.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.Logic.Components.ControlChannel
{
    /// <summary>
    /// Instances are meant to be registered as a JSON-RPC target. Each attributed method name is
    /// what the gateway invokes.
    /// </summary>
    public class ControlChannelClientRpcService
    {
        private readonly IControlChannelRemedyEvents _receiver;

        public ControlChannelClientRpcService(IControlChannelRemedyEvents receiver) => _receiver = receiver;

        /// <summary>
        /// UseSingleObjectParameterDeserialization passes the whole params object as this one node
        /// instead of binding it to separate parameters.
        /// </summary>
        [JsonRpcMethod("remedy-actions-one-of", UseSingleObjectParameterDeserialization = true)]
        public void RemedyActionsOneOf(JsonNode node)
        {
            var oneOf = ConvertToContract<OneOfContract>(node);
            Log.Debug($"Received one-of with groupId: '{oneOf.GroupId}', actionCount: {oneOf.Actions.Count}");

            // Every action in the group is delivered separately, each tagged with the same GroupId
            // and DisplayName so the receiver can treat them as alternatives. Unknown action types
            // are skipped without a log.
            foreach (var action in oneOf.Actions)
            {
                switch (action.Type)
                {
                    case "display-message":
                        _receiver.HandleDisplayMessage(new RemedyDisplayMessage(action.Message, action.ActionIdentifier, oneOf.GroupId));
                        break;
                    case "otp-authentication":
                        // The OTP case converts ProviderId through the Guid constructor, the
                        // password case passes it unchanged, and the reason case has no provider
                        // and uses Guid.Empty.
                        _receiver.HandleOtp(new RemedyOtp(action.Message, new RemedyProperties(action.ClaimSuffix, new Guid(action.ProviderId), oneOf.DisplayName), action.ActionIdentifier, oneOf.GroupId));
                        break;
                    case "password-authentication":
                        _receiver.HandleEnterPassword(new RemedyEnterPassword(action.Message, new RemedyProperties(action.ClaimSuffix, action.ProviderId, oneOf.DisplayName), action.ActionIdentifier, oneOf.GroupId));
                        break;
                    case "reason":
                        _receiver.HandleReason(new RemedyReason(action.Message, new RemedyProperties(action.ClaimSuffix, Guid.Empty, oneOf.DisplayName), action.ActionIdentifier, oneOf.GroupId));
                        break;
                }
            }
        }

        /// <summary>
        ///     If remedy is not via control channel, then this method accepts it.
        /// </summary>
        /// <param name="node"></param>
        [JsonRpcMethod("display-message", UseSingleObjectParameterDeserialization = true)]
        public void DisplayMessage(JsonNode node)
        {
            var contract = ConvertToContract<DisplayMessageContract>(node);
            Log.Debug($"Display Message '{contract.Message}'");

            // A null group id marks this as a standalone prompt rather than one member of a one-of
            // group.
            _receiver.HandleDisplayMessage(new RemedyDisplayMessage(contract.Message, contract.ActionIdentifier, null));
        }

        /// <summary>
        ///     If remedy is not via control channel, then this method accepts it.
        /// </summary>
        /// <param name="node"></param>
        [JsonRpcMethod("otp-authentication", UseSingleObjectParameterDeserialization = true)]
        public void OtpAuthentication(JsonNode node)
        {
            var contract = ConvertToContract<RemedyContract>(node);
            Log.Debug($"On Otp '{contract.ProviderId}'");

            // The prompt name comes from ParseRemedyName, so a contract with only DisplayName
            // still gets a label.
            _receiver.HandleOtp(new RemedyOtp(contract.Message, new RemedyProperties(contract.ClaimSuffix, new Guid(contract.ProviderId), ParseRemedyName(contract)), contract.ActionIdentifier, null));
        }

        /// <summary>
        ///     If remedy is not via control channel, then this method accepts it.
        /// </summary>
        /// <param name="node"></param>
        [JsonRpcMethod("password-authentication", UseSingleObjectParameterDeserialization = true)]
        public void PasswordAuthentication(JsonNode node)
        {
            var contract = ConvertToContract<RemedyContract>(node);
            Log.Debug($"On EnterPassword '{contract.Message}'");

            _receiver.HandleEnterPassword(new RemedyEnterPassword(contract.Message, new RemedyProperties(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)), contract.ActionIdentifier, null));
        }

        /// <summary>
        ///     If remedy is not via control channel, then this method accepts it.
        /// </summary>
        /// <param name="node"></param>
        [JsonRpcMethod("reason", UseSingleObjectParameterDeserialization = true)]
        public void Reason(JsonNode node)
        {
            var contract = ConvertToContract<RemedyContract>(node);
            Log.Debug($"On Reason '{contract.Message}'");

            _receiver.HandleReason(new RemedyReason(contract.Message, new RemedyProperties(contract.ClaimSuffix, Guid.Empty, ParseRemedyName(contract)), contract.ActionIdentifier, null));
        }

        /// <summary>
        ///     When sent, notification gives chance to client to update claims or entitlements.
        /// </summary>
        /// <param name="node"></param>
        [JsonRpcMethod("token-renewal-notification", UseSingleObjectParameterDeserialization = true)]
        public void TokenRenewalNotification(JsonNode node)
        {
            var contract = ConvertToContract<TokenRenewalNotificationContract>(node);
            Log.Debug($"On Token renewal notification '{contract.Id}'");
            // Only the id and the remaining time are forwarded. What to renew is decided by the
            // receiver.
            _receiver.HandleTokenRenewal(new TokenRenewal(contract.Id, contract.TimeLeft));
        }

        /// <summary>
        ///     Token revocation happens before timeout. Claims or entitlement token is disabled after this request.
        /// </summary>
        /// <param name="node"></param>
        [JsonRpcMethod("token-revocation", UseSingleObjectParameterDeserialization = true)]
        public void TokenRevocation(JsonNode node)
        {
            var contract = ConvertToContract<TokenRevocationContract>(node);
            Log.Debug($"On Token revocation notification '{contract.Id}'");
            // The revocation reason travels with the id and remaining time, but the receiver shown
            // here uses only the id and time.
            _receiver.HandleTokenRevocation(new TokenRevocation(contract.Id, contract.Reason, contract.TimeLeft));
        }

        /// <summary>
        ///     This request might entire session is removed.
        /// </summary>
        /// <param name="node"></param>
        [JsonRpcMethod("session-removed", UseSingleObjectParameterDeserialization = true)]
        public void SessionRemoved(JsonNode node)
        {
            var contract = ConvertToContract<SessionRemovedContract>(node);
            Log.Debug($"On Session removed notification '{contract.Reason}'");
            // Only the reason is forwarded. The receiver works out which session from its own
            // current claims token.
            _receiver.HandleSessionRemoved(new SessionRemoved(contract.Reason));
        }

        /// <summary>
        ///     Claims or entitlement is changed, or not sure so better check.
        /// </summary>
        /// <param name="apps">
        ///     If version is still not changed there is no need update configurations else update it. But
        ///     usually empty array just mean is updated, nothing changed.
        /// </param>
        [JsonRpcMethod("app-update")]
        public void AppUpdate(Dictionary<string, AppContract> apps)
        {
            // Serializing the dictionary is skipped entirely unless debug logging is on.
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"On Apps Update notification '{Serializer.ToJson(apps)}'");
            }

            _receiver.HandleAppUpdate(new AppsContract { Apps = apps });
        }

        /// <summary>
        ///     Gateway is requesting logs from this client.
        /// </summary>
        /// <param name="node"></param>
        [JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
        public void SendLogs(JsonNode node)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"On Send Logs notification '{Serializer.ToJson(node)}'");
            }

            var contract = ConvertToContract<SendLogsContract>(node);
            // Code -33000 lets the gateway tell a client without log support apart from one whose
            // collection failed, which is reported as InvocationError. Only failures raised while
            // HandleSendLogs runs reach these handlers. Work it defers to a background task fails
            // elsewhere.
            try
            {
                _receiver.HandleSendLogs(contract.Id, contract.Hostname);
            }
            catch (NotImplementedException)
            {
                throw new LocalRpcException("Log collection is not supported on this Client.") { ErrorCode = -33000 };
            }
#pragma warning disable CA1031
            catch (Exception e)
#pragma warning restore CA1031
            {
                Log.Error("Failed to collect logs. " + e);
                throw new LocalRpcException("Failed to collect logs. " + e.Message) { ErrorCode = (int)JsonRpcErrorCode.InvocationError };
            }
        }

        private static string ParseRemedyName(RemedyContract contract)
        {
            // Name wins when it is non-empty. For example, Name "" with DisplayName "Corp SSO"
            // yields "Corp SSO".
            return !string.IsNullOrEmpty(contract.Name) ? contract.Name : contract.DisplayName;
        }

        private static T ConvertToContract<T>(JsonNode node)
        {
            // JSON null deserializes to null and is answered with InvalidRequest below. Content
            // that does not fit T throws from Deserialize instead and is not converted here.
            var contract = JsonSerializer.Deserialize<T>(node);
            if (contract != null)
            {
                return contract;
            }

            Log.Warn("Failed to convert control channel contract.");
            throw new LocalRpcException("Invalid request") { ErrorCode = (int)JsonRpcErrorCode.InvalidRequest };
        }
    }

    /// <summary>
    /// Handles the remedy and notification calls for a single site, identified by _siteId.
    /// </summary>
    public class ControlChannelReceiver : IControlChannelRemedyEvents
    {
        private readonly string _siteId;
        private readonly string _debugName;
        private readonly UserAction.Interfaces.IRemedyConsumer _remedyConsumer;
        private readonly Provider.Interfaces.ITokenProvider _tokenProvider;
        private readonly ClientApps.ClientAppSource _clientAppSource;
        private readonly LogPackageHandler _logPackageHandler;
        /// <summary>
        /// One instance is passed with every remedy this receiver consumes, so any state the
        /// consumer keeps in it carries across prompts.
        /// </summary>
        private readonly ConsumableProperties _remedyProps = new();

        public ControlChannelReceiver(string siteId, string debugName, UserAction.Interfaces.IRemedyConsumer remedyConsumer, Provider.Interfaces.ITokenProvider tokenProvider, ClientApps.ClientAppSource clientAppSource, LogPackageHandler logPackageHandler)
        {
            _siteId = siteId;
            _debugName = debugName;
            _remedyConsumer = remedyConsumer;
            _tokenProvider = tokenProvider;
            _clientAppSource = clientAppSource;
            _logPackageHandler = logPackageHandler;
        }

        public void HandleDisplayMessage(RemedyDisplayMessage displayMessage)
        {
            Log.Info($"Display Message remedy action is received by '{_debugName}'. {displayMessage}");

            _remedyConsumer.Consume(displayMessage, _remedyProps);
        }

        public void HandleOtp(RemedyOtp otp)
        {
            Log.Info($"OTP remedy action is received by '{_debugName}'. {otp}");
            _remedyConsumer.Consume(otp, _remedyProps);
        }

        public void HandleReason(RemedyReason reason)
        {
            Log.Info($"Reason remedy action is received by '{_debugName}'. {reason}");
            _remedyConsumer.Consume(reason, _remedyProps);
        }

        public void HandleEnterPassword(RemedyEnterPassword enterPassword)
        {
            Log.Info($"Password remedy action is received by '{_debugName}'. {enterPassword}");
            _remedyConsumer.Consume(enterPassword, _remedyProps);
        }

        /// <summary>
        ///     If token is going to be revoked, update the current claims token, and remove it from the entitlement token.
        /// </summary>
        /// <param name="tokenRevocation"></param>
        public void HandleTokenRevocation(TokenRevocation tokenRevocation)
        {
            Log.Info($"Token revocation for [{tokenRevocation.TokenId}] is received by '{_debugName}'. Will update the token.");
            // Renewal and revocation both end in the same UpdateTokenId call with the time left,
            // so the provider does not learn which notification caused it.
            _tokenProvider.UpdateTokenId(tokenRevocation.TokenId, tokenRevocation.TimeLeft);
        }

        /// <summary>
        ///     When token is going to expire, update the claims or entitlement token would extend the expire date, (same as just
        ///     login again).
        /// </summary>
        /// <param name="tokenRenewal"></param>
        public void HandleTokenRenewal(TokenRenewal tokenRenewal)
        {
            Log.Info($"Token renewal for [{tokenRenewal.TokenId}] is received by '{_debugName}'. Will update the token.");
            _tokenProvider.UpdateTokenId(tokenRenewal.TokenId, tokenRenewal.TimeLeft);
        }

        public void HandleSessionRemoved(SessionRemoved reason)
        {
            // Reads the current claims token id and refreshes it with no time value, ignoring the
            // reason passed in.
            var claimsTokenId = _tokenProvider.ClaimsToken.Info.TokenId;
            Log.Info($"Session removed for [{claimsTokenId}] is received by '{_debugName}'. Will update the token if not logging out.");
            _tokenProvider.UpdateTokenId(claimsTokenId);
        }

        public void HandleAppUpdate(AppsContract appsContract)
        {
            // Without an entitlement for this site, the update is dropped and the existing app
            // list stays as it was.
            var entitlement = _tokenProvider.GetEntitlementToken(_siteId);
            if (entitlement == null)
            {
                Log.Warn(_debugName.CreateCallerLog("Could not find entitlement for site with id '" + _siteId + "'"));
                return;
            }

            var siteInfo = entitlement.SiteInfo;
            // Replaces the whole app list with the parsed result, labelled with the site's name
            // and short name.
            _clientAppSource.ClientApps = ClientApps.ClientAppParser.ParseSiteApps(siteInfo.Name, siteInfo.ShortName, appsContract);
        }

        public void HandleSendLogs(string id, string hostname)
        {
            Log.Info($"Sends logs received by '{_debugName}'.");
            // let it run in background and response will be emitted when logs are saved and token provider is set with the logs to send.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var file = _logPackageHandler.SaveLogs();
                    _tokenProvider.SendLogs = (_debugName, id, hostname, file);
                }
#pragma warning disable CA1031
                catch (Exception e)
#pragma warning restore CA1031
                {
                    Log.Error("Failed to collect logs. " + e);
                }
            });
        }
    }
}
