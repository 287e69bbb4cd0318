/*
 * The handler type of IVersionUpdateLogic.UpdateStateChanged, given the update result.
 */
namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public delegate void UpdateStateChangedDelegate(UpdateClientResult result);
