using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Communication.Rpc;

/// JSON-RPC both ways with the VPN driver service, one message a line. Requests block; their failures come as the
/// exceptions VpnDriverCommunication handles.
public class VpnRpc(object target, ITextCommunicationFactory communicationFactory)
{
    private JsonRpc? _rpc;

    public event System.Action? OnDisconnected;

    public void Connect()
    {
        Close();
        var stream = communicationFactory.Open();
        var formatter = new SystemTextJsonFormatter();
        formatter.JsonSerializerOptions.IncludeFields = true;
        _rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, formatter), target);
        _rpc.Disconnected += (_, _) => OnDisconnected?.Invoke();
        _rpc.StartListening();
    }

    public void Close()
    {
        _rpc?.Dispose();
        _rpc = null;
    }

    public void Notification(string method, object? param = null)
    {
        var rpc = Connected();
        (param == null ? rpc.NotifyAsync(method) : rpc.NotifyWithParameterObjectAsync(method, param)).Wait();
    }

    /// Blocks for the answer; a refusal comes as an AggregateException around RemoteInvocationException.
    public void Request(string method, object? param, int? timeoutMs)
    {
        using var timeout = timeoutMs is { } ms ? new CancellationTokenSource(ms) : new CancellationTokenSource();
        Connected().InvokeWithParameterObjectAsync(method, param, timeout.Token).Wait();
    }

    /// The answer; a refusal comes as RemoteInvocationException.
    public T Request<T>(string method, params object[] args) => Connected().InvokeAsync<T>(method, args).GetAwaiter().GetResult();

    private JsonRpc Connected() => _rpc is { IsDisposed: false } rpc ? rpc : throw new IOException("The VPN driver service is not connected.");
}
