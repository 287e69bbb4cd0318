namespace Shared.Client.App;

/// A client setting that the Controller turns on or off, or leaves to the user.
public enum Toggle
{
    RemoteDefault,
    Enabled,
    Disabled
}
