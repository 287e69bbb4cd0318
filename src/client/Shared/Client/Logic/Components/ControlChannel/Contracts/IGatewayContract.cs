/*
 * Common to gateway messages: each one carries a version number.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public interface IGatewayContract
{
    int Version { get; set; }
}
