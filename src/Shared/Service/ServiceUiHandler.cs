/*
 * Acts as the user interface for a client running as a service. Status events and configurator
 * changes both call Update, which sends the state line to every registered connection when it
 * differs from the last one sent. Update then fills a waiting sign-in prompt from the stored
 * credentials or certificate and submits it on the thread pool. _lock guards the connection list,
 * the last state and the configuration-changed flag, which Apply raises and Update consumes.
 */
using System.Text.Json.Nodes;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using Shared.Service.Configurator;

namespace Shared.Service;

/// Stands in for a UI when the client runs as a service: it answers the sign-in from the configuration and tells the
/// configurator connections the state and the errors.
public class ServiceUiHandler : IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly IConfiguratorManager _configuratorManager;
    private readonly IPlatformTools _platformTools;
    private readonly List<ITextMessageCommunication> _connections = new();
    private readonly object _lock = new();
    private string _lastState = "";
    /// <summary>
    /// Starts true so the first sign-in prompt is answered even if it already carries an error.
    /// </summary>
    private bool _configurationChanged = true;

    public ServiceUiHandler(StatusProvider statusProvider, IConfiguratorManager configuratorManager, IPlatformTools platformTools)
    {
        _statusProvider = statusProvider;
        _configuratorManager = configuratorManager;
        _platformTools = platformTools;
        // Platform work is paused while no controller URL is configured; Apply checks this again
        // after each message.
        _platformTools.Pause = configuratorManager.ControllerUrl == null;
        _statusProvider.OnPendingConsumerActionsUpdated += Update;
        _statusProvider.OnSendCurrentState += Update;
    }

    /// The state and the last sign-in error, as one JSON line.
    public string State
    {
        get
        {
            // Only the first pending login action is reported; error is null when none is pending.
            var login = _statusProvider.GetPendingConsumerActions().OfType<LoginAction>().FirstOrDefault();
            return new JsonObject
            {
                ["state"] = _statusProvider.ConnectionStatus.ToString(),
                ["profile"] = _statusProvider.AppSettings.Setup.SelectedProfile?.Name,
                ["error"] = login?.ErrorMessage?.Message
            }.ToJsonString();
        }
    }

    public void Apply(ConfigureResult result)
    {
        if (result.ProfileRemoved != null)
        {
            // Both SetupLogic calls are started without waiting for them to finish.
            _statusProvider.Logout(true);
            _statusProvider.SetupLogic.RemoveProfileAsync(result.ProfileRemoved);
        }

        if (result.ProfileAdded != null)
        {
            _statusProvider.SetupLogic.SetProfileAsync(result.ProfileAdded.Id);
        }

        _platformTools.Pause = _configuratorManager.ControllerUrl == null;
        // The |= keeps a change that Update has not yet consumed; a message that only removes
        // something does not set the flag.
        lock (_lock) _configurationChanged |= result.CredentialsChanged || result.ProfileAdded != null;
        Update();
    }

    public void AddConnection(ITextMessageCommunication connection)
    {
        lock (_lock) _connections.Add(connection);
    }

    public void RemoveConnection(ITextMessageCommunication connection)
    {
        lock (_lock) _connections.Remove(connection);
    }

    public void Dispose()
    {
        _statusProvider.OnPendingConsumerActionsUpdated -= Update;
        _statusProvider.OnSendCurrentState -= Update;
    }

    private void Update()
    {
        var state = State;
        List<ITextMessageCommunication> connections;
        lock (_lock)
        {
            // An unchanged state is sent to nobody, so repeated events do not repeat lines; the
            // list is copied so sending happens outside the lock.
            connections = state == _lastState ? new List<ITextMessageCommunication>() : _connections.ToList();
            _lastState = state;
        }

        foreach (var connection in connections)
        {
            try
            {
                connection.SendMessage(state + "\n");
            }
            catch (IOException)
            {
                // A connection that fails to send is dropped from broadcasts only; its reading
                // loop keeps running.
                RemoveConnection(connection);
            }
        }

        // Prompts already being processed are skipped, so one prompt is not submitted twice.
        var login = _statusProvider.GetPendingConsumerActions().OfType<LoginAction>().FirstOrDefault(action => !action.Processing);
        if (login == null) return;
        lock (_lock)
        {
            // A refused configuration is tried again only once it changes.
            if (login.ErrorMessage != null && !_configurationChanged) return;
            // For a wrong password, the first answer clears the flag, and the prompt that returns
            // with an error then waits until Apply sets the flag again.
            _configurationChanged = false;
        }

        if (Answer(login))
        {
            // Queued on the thread pool, so Update does not wait for the submission.
            ThreadPool.QueueUserWorkItem(_ => login.SubmitInput());
        }
    }

    private bool Answer(LoginAction login)
    {
        switch (login)
        {
            // Fills the form from the configured credentials; with none stored, control falls
            // through to the default case.
            case AuthenticationLoginAction form when _configuratorManager.GetCredentials() is { } credentials:
                (form.Username, form.Password, form.UseStoredCredentials) = (credentials.Username, credentials.Password, false);
                return true;
            // The certificate's Name goes into Thumbprint and its cached Pin into Pin.
            case CertificateLoginAction form when _configuratorManager.GetAuthenticationCert() is { } certificate:
                (form.Thumbprint, form.Pin) = (certificate.Name, certificate.Pin);
                return true;
            default:
                // Returning false leaves the prompt pending and unsubmitted, with the flag already
                // cleared.
                Log.Info($"The configuration cannot answer '{login.GetType().Name}'.");
                return false;
        }
    }
}
