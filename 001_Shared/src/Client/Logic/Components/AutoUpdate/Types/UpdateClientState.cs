/*
 * Lists the three states of a client update: downloading, complete and error.
 */
namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public enum UpdateClientState
{
    Downloading,
    Complete,
    Error
}
