/*
 * JSON-RPC connection whose error responses keep the base class's code and message but have the
 * Data member cleared, so the exception details the base puts there are not sent to the peer.
 */
using System;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.App.Connection.LiveApps.Empower;

public class NoStackTraceJsonRpc : JsonRpc
{
    public NoStackTraceJsonRpc(IJsonRpcMessageHandler messageHandler, object target) : base(messageHandler, target)
    {
    }

    protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest request, Exception exception)
    {
        var details = base.CreateErrorDetails(request, exception);
        details.Data = null;
        return details;
    }
}
