/*
 * Builds a client, a profile aimed at the shared test controller and a login logic from
 * LoginLogicFactory, then lets a test run that logic one Process call at a time. Every link the
 * ActionCenter asks to open, whether SAML or web, is appended to Links. A test can take the last
 * link and post the provider's form with SignInAtProviderAsync, as a browser would. NewLogic
 * disposes the running logic and resets the login connection before it creates the next one, so
 * only one logic is live at a time.
 */
using System.Web;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Platform;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Tests.Login;

/// The sign-in of one profile, joined as a session joins it, driven tick by tick.
public sealed class LoginSession : IDisposable
{
    private readonly LoginLogicFactory _factory;
    /// <summary>
    /// The constructor's first NewLogic call finds this still null, which is why NewLogic disposes
    /// it with ?.
    /// </summary>
    private LoginLogic _logic;

    public LoginSession(CollectiveFixture collective, IdentityProvider provider, ControllerClient? client = null)
    {
        Client = client ?? new ControllerClient();
        Profile = new Profile { Name = "test", ControllerUrl = collective.ControllerUrl, CaFingerprint = collective.Server.CaFingerprint, IdentityProvider = provider };
        var settings = new SettingsManager(Client.DataFolder);
        Configurator = new ConfiguratorManager(Client.DataFolder, Client.SecureStorage, settings);
        _factory = new LoginLogicFactory(ActionCenter, new AppSettings(Client.Setup), Client.LoginApi, Client.SecureStorage, Configurator,
            new ProviderHandlerFactory(ActionCenter, Client.SecureStorage, Client.CertificateProvider), Profile);
        // Both link events feed the same list; the second argument of the SAML event is dropped.
        ActionCenter.OnSendSamlLink += (url, _) => Links.Add(url);
        ActionCenter.OnSendWeblink += Links.Add;
        _logic = NewLogic(false);
    }

    public ControllerClient Client { get; }
    public Profile Profile { get; }
    public ConfiguratorManager Configurator { get; }
    public ActionCenter ActionCenter { get; } = new(new ShortcutHandler());
    public List<string> Links { get; } = new();

    /// A new sign-in of the same profile, as after a sign-out.
    public LoginLogic NewLogic(bool autoLogin)
    {
        _logic?.Dispose();
        Client.LoginApi.ResetConnection();
        return _logic = _factory.Create(new LoginData { ControllerUrl = Profile.ControllerUrl, IdentityProvider = Profile.IdentityProvider }, autoLogin, false);
    }

    /// <summary>
    /// Passes the time since start, and returns the bool that UntilSignedIn hands to
    /// ControllerClient.Eventually to poll until it is true.
    /// </summary>
    public bool Tick() => _logic.Process(null, false, Time.GetTimeInSecondsSinceStart());

    /// Ticks until the action of the given kind waits for the user.
    public T Pending<T>() where T : class => ControllerClient.Pending<T>(ActionCenter.GetPendingConsumerActions, () => Tick());

    public void UntilSignedIn() => ControllerClient.Eventually(Tick);

    /// Signs in on the stand-in's sign-in page that the last link opened, as the user's browser does.
    public static async Task SignInAtProviderAsync(string link, string username, string password)
    {
        // Certificate checks are off and redirects are not followed, so the Location of the form
        // post's answer can be read and requested by hand.
        using var browser = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true, AllowAutoRedirect = false });
        // The form echoes the link's redirect_uri and state, and is posted to the link's scheme,
        // host and path with the query removed.
        var query = HttpUtility.ParseQueryString(new Uri(link).Query);
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = username, ["password"] = password, ["redirect_uri"] = query["redirect_uri"]!, ["state"] = query["state"]!
        });
        using var answer = await browser.PostAsync(new Uri(link).GetLeftPart(UriPartial.Path), form);
        // Follows the single redirect by hand; a failing status on the callback throws from
        // EnsureSuccessStatusCode.
        using var callback = await browser.GetAsync(answer.Headers.Location);
        callback.EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        // The logic is disposed before the client it was built on.
        _logic.Dispose();
        Client.Dispose();
    }
}
