using StreamJsonRpc;

namespace Shared.Communication.Rpc.Factory;

/// Newline-delimited JSON-RPC framing over a writer and a reader stream.
public class NewLineDelimitedMessageHandlerWrapper(System.IO.Stream writer, System.IO.Stream reader, IJsonRpcMessageTextFormatter formatter)
    : NewLineDelimitedMessageHandler(writer, reader, formatter);
