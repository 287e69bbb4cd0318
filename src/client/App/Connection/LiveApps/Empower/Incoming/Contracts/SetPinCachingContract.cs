/*
 * Whether PIN caching is on; false when the field is absent.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetPinCachingContract
{
    public bool PinCaching { get; set; }
}
