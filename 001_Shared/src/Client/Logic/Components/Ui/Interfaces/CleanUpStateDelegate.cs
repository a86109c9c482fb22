/*
 * Signature of handlers that clean up state; it takes no arguments.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces;

public delegate void CleanUpStateDelegate();
