/*
 * This is the handler type for an RPC disconnection.
 */
namespace Shared.Communication.Rpc;

public delegate void RpcDisconnectedDelegate();
