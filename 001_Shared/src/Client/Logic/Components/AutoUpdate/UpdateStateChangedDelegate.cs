/*
 * Declares a callback that receives an UpdateClientResult and returns nothing.
 */
using Shared.Client.Logic.Components.AutoUpdate.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

public delegate void UpdateStateChangedDelegate(UpdateClientResult result);
