/*
 * Carries an RpcError and uses its message as the exception message.
 */
namespace Shared.Communication.Rpc;

public class RpcException(RpcError rpcError) : Exception(rpcError.Message)
{
    public RpcError RpcError { get; } = rpcError;
}
