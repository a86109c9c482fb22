/*
 * Callback taking no arguments and returning nothing.
 */
namespace Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;

public delegate void ImpersonateScope();
