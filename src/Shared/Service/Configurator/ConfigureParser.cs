/*
 * Turns one configurator line into changes to the stored configuration and a ConfigureResult that
 * carries a JSON answer and what changed. Parse applies the keys of one object in a fixed order:
 * controller URL, credentials, certificate, then removal. One message may therefore set several
 * things at once. The connection loop passes the result to ServiceUiHandler.Apply, which selects
 * an added profile or removes a removed one.
 */
using System.Text.Json.Nodes;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Tokens;
using Shared.Utility.Json;

namespace Shared.Service.Configurator;

/// Reads the headless configurator's messages, one JSON object a line:
/// {"controllerUrl": "&lt;profile link&gt;"}, {"username": "…", "password": "…"},
/// {"certificate": "&lt;path of a PKCS#12 file&gt;", "certificatePassword": "…"},
/// {"remove": "controllerUrl" | "credentials" | "certificate"} and {"status": true}.
public class ConfigureParser(IConfiguratorManager configuratorManager, Client.Logic.Components.Setup.Setup setup)
{
    public ConfigureResult Parse(string message)
    {
        JsonObject request;
        try
        {
            // A message that deserializes to null is answered like one that cannot be read.
            request = message.ToObject<JsonObject>() ?? throw new FormatException("empty message");
        }
        catch (FormatException e)
        {
            return Answer(error: $"Not a configurator message: {e.Message}");
        }

        // Starts as an ok answer; each applied key records its change on a copy made with a with
        // expression.
        var result = Answer();
        try
        {
            if ((string?)request["controllerUrl"] is { } url)
            {
                // The link is parsed before anything is stored, so a link rejected with
                // FormatException leaves ControllerUrl unchanged.
                var profile = ProfileUrl.Parse(url);
                configuratorManager.ControllerUrl = new Uri(url);
                // An equal profile already in the setup is reused rather than saved twice, and it
                // is still reported as added so Apply selects it.
                var existing = setup.FindSame(profile);
                if (existing == null) setup.Save(profile);
                result = result with { ProfileAdded = existing ?? profile };
            }

            if ((string?)request["username"] is { } username)
            {
                // The password is null when the message omits it and is stored as given.
                configuratorManager.StoreCredentials(new Credentials { Username = username, Password = (string?)request["password"] });
                result = result with { CredentialsChanged = true };
            }

            if ((string?)request["certificate"] is { } path)
            {
                // An unreadable certificate ends the message with an error, but a URL or
                // credentials applied earlier in the same message stay stored.
                if (configuratorManager.StoreAuthenticationCert(path, (string?)request["certificatePassword"]) == null)
                    return Answer(error: $"The certificate '{path}' cannot be read.");
                result = result with { CredentialsChanged = true };
            }

            // An absent or unknown remove value does nothing.
            switch ((string?)request["remove"])
            {
                case "controllerUrl":
                    // The profile is looked up before RemoveControllerUrl, while the stored URL is
                    // still there to match on its authority (host and port).
                    var removed = setup.Profiles.Find(p => configuratorManager.ControllerUrl != null &&
                                                           p.ControllerUrl.Url.Authority == configuratorManager.ControllerUrl.Authority);
                    configuratorManager.RemoveControllerUrl();
                    result = result with { ProfileRemoved = removed };
                    break;
                case "credentials":
                    configuratorManager.RemoveCredentials();
                    break;
                case "certificate":
                    configuratorManager.RemoveAuthenticationCertificateName();
                    break;
            }
        }
        catch (FormatException e)
        {
            // Only FormatException, including a UriFormatException from new Uri, becomes an error
            // answer; other exceptions leave Parse.
            return Answer(error: e.Message);
        }

        return result;
    }

    /// <summary>
    /// For example, no error gives {"ok":true,"error":null}.
    /// </summary>
    private static ConfigureResult Answer(string? error = null) =>
        new(new JsonObject { ["ok"] = error == null, ["error"] = error }.ToJsonString());
}
