/*
 * Callback receiving the PipeCommunication of a pipe stream.
 */
namespace Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;

public delegate void PipeStreamOpenDelegate(PipeCommunication pipeCommunication);
