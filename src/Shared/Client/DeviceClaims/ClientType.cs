namespace Shared.Client.DeviceClaims;

/// The kind of client; its lower-case name is sent as the clientType claim.
public enum ClientType
{
    Connector,
    Sso,
    Headless,
    Web,
    Engine,
    Helper,
    EngineSaml
}
