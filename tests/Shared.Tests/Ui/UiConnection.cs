/*
 * Talks JSON-RPC to the engine over a Unix stream socket, one JSON object per line in each
 * direction. The constructor starts a background reader that sorts every incoming message: those
 * carrying an id are stored by that id for Call to collect, and the rest are appended to
 * Notifications. Call clears Notifications before it sends, so Next and Model afterwards only
 * search messages that arrived after the latest call. Notifications is locked both by the reader
 * and by every caller that reads it.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Shared.Tests.Ui;

/// A UI on the engine's socket: JSON-RPC requests out, answers and notifications in.
public sealed class UiConnection : IDisposable
{
    private readonly Socket _socket = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
    private readonly StreamWriter _writer;
    /// <summary>
    /// Filled by the reader task and emptied by Call, so an answer stays here only until its caller
    /// takes it.
    /// </summary>
    private readonly ConcurrentDictionary<int, JsonObject> _answers = new();
    /// <summary>
    /// The last request id used; Interlocked.Increment in Call makes the first id 1 and keeps ids
    /// distinct even when calls come from several threads.
    /// </summary>
    private int _id;

    public UiConnection(string socketPath)
    {
        _socket.Connect(new System.Net.Sockets.UnixDomainSocketEndPoint(socketPath));
        var stream = new NetworkStream(_socket);
        _writer = new StreamWriter(stream) { AutoFlush = true };
        var reader = new StreamReader(stream);
        Task.Run(async () =>
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                var message = JsonNode.Parse(line)!.AsObject();
                if (message["id"] is { } id) _answers[(int)id] = message;
                else lock (Notifications) Notifications.Add(message);
            }
        });
    }

    public List<JsonObject> Notifications { get; } = new();

    /// The answer's result; a refused call gives its error object. Later waits see only the notifications sent after the call.
    public JsonNode? Call(string method, params object?[] parameters)
    {
        // The clear happens before the request is written, so a notification sent between the
        // write and the answer is kept and can still be waited on.
        lock (Notifications) Notifications.Clear();
        var id = Interlocked.Increment(ref _id);
        _writer.WriteLine(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method,
            ["params"] = System.Text.Json.JsonSerializer.SerializeToNode(parameters) }.ToJsonString());
        JsonObject? answer = null;
        // Polls until the reader has stored the answer with this id; TryRemove checks for it and
        // takes it out in one step.
        ControllerClient.Eventually(() => _answers.TryRemove(id, out answer));
        // If result is missing or JSON null, the error object is returned instead.
        return answer!["result"] ?? answer["error"];
    }

    /// Waits for a notification, e.g. the model in a wanted state.
    public JsonObject Next(string method, Func<JsonObject, bool> condition)
    {
        JsonObject? found = null;
        ControllerClient.Eventually(() =>
        {
            // LastOrDefault takes the newest match, so among several setModel messages the latest
            // state meeting the condition is returned.
            lock (Notifications) found = Notifications.LastOrDefault(n => (string?)n["method"] == method && condition(n["params"]!.AsObject()));
            return found != null;
        });
        return found!["params"]!.AsObject();
    }

    public JsonObject Model(Func<JsonObject, bool> condition) => Next("setModel", condition);

    /// <summary>
    /// Gives the first action of that type, or null when there is none; a model without an actions
    /// array makes this throw.
    /// </summary>
    public static JsonObject? Action(JsonObject model, string type) =>
        model["actions"]!.AsArray().Select(a => a!.AsObject()).FirstOrDefault(a => (string?)a["type"] == type);

    public void Dispose() => _socket.Dispose();
}
