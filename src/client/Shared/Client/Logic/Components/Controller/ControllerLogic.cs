using Shared.Base.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller;

public delegate void ControllerLogoutDelegate(bool removeCredentials, ErrorMessage errorMessage);

/// Keeps a signed-in session's tokens current with the Controller: a new claims token before it expires, new
/// entitlement tokens when they expire or the device claims change, a new VPN certificate when a gateway refuses the
/// old one, and the logs a gateway asked for. Failures are retried with a growing pause.
public class ControllerLogic(ControllerApi controllerApi, ITokenProvider tokenProvider, ICertificateProvider certificateProvider,
    LoginData loginData, int deviceClaimsUpdateSeconds = 600) : IDisposable
{
    /// <summary>
    /// A token that expires within five minutes counts as Expiring. One with four minutes left is
    /// renewed now; one with six minutes left waits.
    /// </summary>
    private static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The pause after a failure grows from 1 up to 60.
    /// </summary>
    private readonly RetryTimer _retryTimer = new RetryTimerIncreasing((TimePassed)1d, (TimePassed)60d, RetryTimer.Behavior.Inactive);
    private readonly RetryTimer _deviceClaimsTimer = new(deviceClaimsUpdateSeconds, RetryTimer.Behavior.Normal);
    private bool _deviceClaimsTimerStarted;

    public event ControllerLogoutDelegate? OnLogout;

    public void ResetRetryTimer() => _retryTimer.Reset();

    /// The device claims are collected again at the next tick.
    public void ResetDeviceClaimUpdateTimer() => _deviceClaimsTimer.Reset();

    public void Process(Time currentTime)
    {
        // The device claims period is counted from the first Process call, not from construction.
        if (!_deviceClaimsTimerStarted)
        {
            _deviceClaimsTimer.RestartTimer(currentTime);
            _deviceClaimsTimerStarted = true;
        }

        // Runs on every call, even while waiting to retry, so expiry is noticed in time.
        MarkExpiringTokens();
        if (!_retryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        // Restarted before the work, so any failure below waits a full pause. Only success resets
        // it.
        _retryTimer.RestartTimer(currentTime);
        try
        {
            if (tokenProvider.ClaimsTokenRefreshRequested)
            {
                Log.Info("Refreshing the claims token.");
                tokenProvider.ClaimsToken = controllerApi.RefreshClaimsToken();
            }

            // Runs after the refresh, so a claims token that was just refreshed and is valid is
            // not updated again.
            if (tokenProvider.ClaimsTokenValidity != TokenValidity.Valid)
            {
                controllerApi.UpdateClaimsToken(loginData.IdentityProvider);
            }

            if (_deviceClaimsTimer.HasTimedOut(currentTime))
            {
                _deviceClaimsTimer.RestartTimer(currentTime);
                controllerApi.StartScheduledDeviceClaimUpdate();
                // Forces new entitlement tokens that carry the newly collected device claims.
                tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
            }

            // The update runs only while the tokens are not Valid. An empty result logs out but
            // keeps the credentials.
            if (tokenProvider.EntitlementTokensValidity != TokenValidity.Valid && controllerApi.UpdateEntitlementTokens().Tokens.Count == 0)
            {
                OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.NoEntitlementToken));
                return;
            }

            if (certificateProvider.CertificationForceUpdate != CertificationForceUpdate.NoUpdate)
            {
                UpdateCertificates();
            }

            if (tokenProvider.SendLogs is { } logs)
            {
                Log.Info($"Uploading the logs '{logs.Id}' that {logs.DebugName} asked for.");
                controllerApi.UploadLogs(logs.Id, logs.Hostname, logs.File);
                tokenProvider.SendLogs = null;
            }

            _retryTimer.Reset();
        }
        catch (HttpException e) when (e is HttpSeeOtherException or HttpUnauthorizedException)
        {
            Log.Info("The Controller wants the user to sign in again.");
            OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.InvalidClaimsToken));
        }
        catch (Exception e) when (e is IOException or HttpException or FormatException or IOErrorMessageException)
        {
            Log.Warn($"Updating the session with the Controller failed; will retry. {e.Message}");
        }
        catch (Exception e) when (e is ErrorMessageException or InvalidClaimsTokenException)
        {
            Log.Warn($"The Controller no longer accepts the session: {e.Message}");
            OnLogout?.Invoke(false, new ErrorMessage(e.Message));
        }
    }

    public void Dispose()
    {
        // Drops the handlers, so a disposed instance can no longer log out the session.
        OnLogout = null;
    }

    private void UpdateCertificates()
    {
        if (certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
        {
            certificateProvider.RetrieveNextCaCertificate(loginData.ControllerUrl, controllerApi);
            // If the migration fails, the VPN certificate is not updated in this pass.
            if (!controllerApi.MigrateNextCaCertificate()) return;
        }

        controllerApi.UpdateVpnCertificate();
    }

    /// Tokens close to their expiry are renewed before a gateway refuses them.
    private void MarkExpiringTokens()
    {
        var renewAt = DateTime.Now + RenewBefore;
        // A null ClaimsToken compares as false, so nothing is marked.
        if (tokenProvider.ClaimsTokenValidity == TokenValidity.Valid && tokenProvider.ClaimsToken?.Info.ExpirationTime < renewAt)
        {
            tokenProvider.ClaimsTokenValidity = TokenValidity.Expiring;
        }

        if (tokenProvider.EntitlementTokensValidity == TokenValidity.Valid &&
            tokenProvider.AuthorizationData?.Tokens.Any(token => token.TokenInfo.ExpirationTime < renewAt) == true)
        {
            tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
        }
    }
}
