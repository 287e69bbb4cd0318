using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Controller;

public static class ControllerCertificate
{
    /// The secure-storage key of the VPN certificate of a user on a Controller.
    public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName)
    {
        return $"vpncert-{controllerUrl.Url.Host}-{distinguishedName}";
    }
}
