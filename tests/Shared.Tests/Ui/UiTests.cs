/*
 * Drives the engine end to end through its UI socket. Each test starts a fresh RunningUi against
 * the shared CollectiveFixture, sends calls on the main connection and waits for setModel
 * notifications showing the expected state. The tests cover password, one-time password and SAML
 * sign-in, profiles and persisted settings, user actions, shortcuts, entitlements and logs, and
 * the rule that only the main connection may make some calls. Because each Call clears earlier
 * notifications, every wait only matches models sent after the call before it.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Shared.Tests.Ui;

public class UiTests(CollectiveFixture collective) : IClassFixture<CollectiveFixture>
{
    /// <summary>
    /// Matches only when the overall status is Connected and there are exactly two sites, each of
    /// them Connected; any other number of sites fails.
    /// </summary>
    private static bool Connected(JsonObject model) =>
        (string?)model["status"] == "Connected" && model["sites"]!.AsArray().Count == 2 &&
        model["sites"]!.AsArray().All(site => (string?)site!["state"] == "Connected");

    [Fact]
    public void SignInFromTheUiShowsErrorsAndThenTheConnectedSites()
    {
        using var ui = new RunningUi(collective);
        ui.SignIn("alice", "wrong");
        // A wrong password comes back as an error field on the login form action, not as an error
        // answer to the call.
        ui.Main.Model(m => UiConnection.Action(m, "AuthenticationLoginAction")?["error"] != null);

        ui.Main.Call("removeLoginError");
        // The pattern requires the login form to be present and its error gone, so a model without
        // that form does not match.
        ui.Main.Model(m => UiConnection.Action(m, "AuthenticationLoginAction") is { } form && form["error"] == null);
        ui.Main.Call("loginCredentials", "alice", "alice-password", false, false);
        ui.Main.Model(Connected);
    }

    [Fact]
    public void ProfilesAndSettingsPersistAndTheInformationCallsAnswer()
    {
        using var ui = new RunningUi(collective);
        ui.Main.Call("setProvidedUrl", collective.ProfileUrl("first"));
        ui.Main.Call("setProvidedUrl", collective.ProfileUrl("second", "local-otp"));
        // The second profile uses the local-otp provider; the wait ends once both profiles are in
        // the model.
        var model = ui.Main.Model(m => m["profiles"]!.AsArray().Count == 2);
        var first = model["profiles"]!.AsArray().First(p => (string?)p!["name"] == "first")!;
        ui.Main.Call("setProfile", (string?)first["id"]);
        // The selection must show in the model before the profile is removed.
        ui.Main.Model(m => (string?)m["selectedProfile"] == (string?)first["id"]);
        ui.Main.Call("removeProfile", (string?)first["id"]);
        ui.Main.Model(m => m["profiles"]!.AsArray().Count == 1);

        ui.Main.Call("setAutoStart", true);
        ui.Main.Call("setAutoSaml", true);
        ui.Main.Call("setKeepCredentials", true);
        ui.Main.Call("setPinCaching", true);
        // Every setting must be true except noIntroMessage, which is skipped because none of these
        // calls sets it.
        ui.Main.Model(m => m["settings"]!.AsObject().All(setting => setting.Key == "noIntroMessage" || (bool)setting.Value!));
        // The settings file in the data folder is read to check that the four values were saved,
        // not only shown in the model.
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(ui.DataFolder, "settings.json")))!;
        Assert.True((bool)settings["AutoStart"]! && (bool)settings["AutoSaml"]! && (bool)settings["KeepCredentials"]! && (bool)settings["PinCaching"]!);

        // For the profile URL, validateUrl answers with the controller URL under data.url. A plain
        // http address answers with success false.
        Assert.Equal(collective.Server.ControllerUrl.ToString(), (string?)ui.Main.Call("validateUrl", collective.ProfileUrl())!["data"]!["url"]);
        Assert.False((bool)ui.Main.Call("validateUrl", "http://plain.example.test/")!["success"]!);
    }

    [Fact]
    public void ExternalAndOneTimePasswordSignInAndCancelling()
    {
        using var ui = new RunningUi(collective);
        // A second connection, used to check that the SAML link reaches only the main connection.
        using var other = ui.Connect();
        ui.Main.Call("setProvidedUrl", collective.ProfileUrl(provider: "saml"));
        ui.Main.Model(m => UiConnection.Action(m, "ExternalLoginAction") != null);
        ui.Main.Call("loginSaml");
        Assert.StartsWith(collective.Server.ControllerUrl.ToString(), (string?)ui.Main.Next("samlLink", _ => true)["url"]);
        // Gives the other connection time to receive a samlLink if one were sent, since the next
        // assertion checks that none arrived.
        Thread.Sleep(200);
        lock (other.Notifications) Assert.DoesNotContain(other.Notifications, n => (string?)n["method"] == "samlLink");
        ui.Main.Call("cancelLogin");
        ui.Main.Model(m => UiConnection.Action(m, "ExternalLoginAction") is { } form && !(bool)form["loginInProgress"]!);

        ui.Main.Call("setProvidedUrl", collective.ProfileUrl("otp", "local-otp"));
        ui.Main.Model(m => UiConnection.Action(m, "AuthenticationLoginAction") != null);
        ui.Main.Call("loginCredentials", "bob", "bob-password", false, false);
        ui.Main.Model(m => UiConnection.Action(m, "OtpLoginAction") != null);
        // The first code is refused, which shows as an error on the one-time password form. The
        // second code completes the sign-in.
        ui.Main.Call("loginMfaCode", "000000");
        ui.Main.Model(m => UiConnection.Action(m, "OtpLoginAction")?["error"] != null);
        ui.Main.Call("loginMfaCode", "654321");
        ui.Main.Model(Connected);

        // The on-boarding cookie now lets the same device sign in without a code.
        ui.Main.Call("logout");
        // After logout the test waits for Idle and the login form again, then signs in with the
        // same device.
        ui.Main.Model(m => (string?)m["status"] == "Idle" && UiConnection.Action(m, "AuthenticationLoginAction") != null);
        ui.Main.Call("loginCredentials", "bob", "bob-password", false, false);
        ui.Main.Model(Connected);
    }

    [Fact]
    public async Task AutomaticSamlSignInCompletesAtTheProvidersPage()
    {
        using var ui = new RunningUi(collective);
        ui.Main.Call("setProvidedUrl", collective.ProfileUrl());
        ui.Main.Model(m => UiConnection.Action(m, "AuthenticationLoginAction") != null);
        ui.Main.Call("setAutoSaml", true);
        // With AutoSaml turned on just before, this call leads to a samlLink notification, and the
        // test finishes that sign-in at the provider's page through LoginSession.
        ui.Main.Call("setMimeUrl", collective.ProfileUrl("sso", "saml"), true);
        await Login.LoginSession.SignInAtProviderAsync((string)ui.Main.Next("samlLink", _ => true)["url"]!, "bob", "bob-password");
        ui.Main.Model(m => (string?)m["status"] == "Connected");
    }

    [Fact]
    public async Task TheUiAnswersUserActionsShortcutsAndEntitlementsAndSavesLogs()
    {
        using var ui = new RunningUi(collective);
        ui.SignIn("alice", "alice-password");
        ui.Main.Model(Connected);

        // A display message from site-a shows as a MessageAction. Activating it marks it active,
        // and responding removes it from the model.
        await collective.Server.SendDisplayMessageAsync("site-a", "Update your browser", "notice-ui");
        ui.Main.Model(m => UiConnection.Action(m, "MessageAction") != null);
        ui.Main.Call("activateUserAction", "notice-ui");
        ui.Main.Model(m => UiConnection.Action(m, "MessageAction") is { } a && (bool)a["active"]!);
        ui.Main.Call("deactivateUserAction", "notice-ui");
        ui.Main.Call("respondMessage", "notice-ui");
        ui.Main.Model(m => UiConnection.Action(m, "MessageAction") == null);

        // The update from site-b adds one app shortcut, and triggering it sends a webLink
        // notification carrying the app's URL.
        await collective.Server.SendAppUpdateAsync("site-b", new Dictionary<string, object> { ["wiki"] = new { name = "Wiki", url = "https://wiki.example.test/" } });
        ui.Main.Model(m => m["appShortcuts"]!.AsArray().Count == 1);
        ui.Main.Call("appTriggered", "wiki");
        Assert.Equal("https://wiki.example.test/", (string?)ui.Main.Next("webLink", _ => true)["url"]);

        Assert.Equal(2, ui.Main.Call("getEntitlements")!["data"]!.AsArray().Count);
        // saveLogs answers with the path of a zip archive, which must contain an entitlements.json
        // entry.
        using (var zip = System.IO.Compression.ZipFile.OpenRead(ui.Main.Call("saveLogs")!.GetValue<string>()))
        {
            Assert.Contains(zip.Entries, entry => entry.Name == "entitlements.json");
        }

        await collective.Server.SendLogsRequestAsync("site-b", "request-7", "alice-laptop");
        // The logs request from site-b is met when request-7.zip appears in the server's logs
        // folder.
        ControllerClient.Eventually(() => File.Exists(Path.Combine(collective.Server.LogsFolder, "request-7.zip")));
    }

    [Fact]
    public void SuspendResumeLogoutQuitAndTheMainConnection()
    {
        using var ui = new RunningUi(collective);
        ui.SignIn("bob", "bob-password");
        ui.Main.Model(Connected);

        using (var other = ui.Connect())
        {
            // A call that is not from the main connection is refused with error code -10 and the
            // message asserted below.
            var refused = other.Call("setAutoStart", true)!;
            Assert.Equal(-10, (int)refused["code"]!);
            Assert.Equal("API can only be called from main connection", (string?)refused["message"]);
        }

        ui.Main.Call("suspend");
        ui.Main.Model(m => (string?)m["status"] == "Suspended");
        ui.Main.Call("resume");
        ui.Main.Model(Connected);
        ui.Main.Call("logout");
        ui.Main.Model(m => (string?)m["status"] == "Idle" && UiConnection.Action(m, "AuthenticationLoginAction") != null);

        // Closing the main connection's socket is expected to make the engine's logic end within
        // 20 seconds.
        ui.Main.Dispose();
        Assert.True(ui.EndsWithin(TimeSpan.FromSeconds(20)), "The engine shuts down after losing its main UI.");
    }
}
