/*
 * Declares a callback that returns success as a bool and passes back an ErrorMessage.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public delegate bool StartUpdatingDelegate(out ErrorMessage errorMessage);
