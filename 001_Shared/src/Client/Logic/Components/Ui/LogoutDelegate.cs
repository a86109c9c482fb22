/*
 * Signature of sign-out handlers: whether credentials go too, and the error message to show.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui;

public delegate void LogoutDelegate(bool removeCredentials, ErrorMessage errorMessage);
