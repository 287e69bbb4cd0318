/*
 * Target for StreamJsonRpc calls from the VPN driver service: each attribute gives the method name
 * the service calls, and each method only forwards its arguments to a VpnDriverCommunication
 * handler.
 */
using System.Text.Json;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver;

/// What the VPN driver service calls: log lines, errors, site statuses, control-channel messages and network state.
public class VpnDriverRpcService(VpnDriverCommunication communication)
{
    [JsonRpcMethod("log")]
    public void Log(string message) => communication.HandleOnLogDelegate(message);

    [JsonRpcMethod("error")]
    public void Error(int code, string message) => communication.HandleError((VpnErrorCode)code, message);

    [JsonRpcMethod("status")]
    public void Status(Dictionary<string, SiteStatus>? sites, string ip4, string ip6) => communication.HandleOnStatusDelegate(sites, ip4, ip6);

    [JsonRpcMethod("send-to")]
    public void SendTo(string id, string? siteId, JsonElement message) => communication.HandleOnSendToMessage(id, siteId, message);

    [JsonRpcMethod("send-to-error")]
    public void SendToError(string id, string siteId) => communication.HandleOnSendToError(id, siteId);

    [JsonRpcMethod("pause")]
    public void Pause() => communication.HandlePauseResume(true);

    [JsonRpcMethod("resume")]
    public void Resume() => communication.HandlePauseResume(false);

    [JsonRpcMethod("network-idle")]
    public void NetworkIdle(uint secondsIdle) => communication.HandleNetworkIdleStatus(secondsIdle);
}
