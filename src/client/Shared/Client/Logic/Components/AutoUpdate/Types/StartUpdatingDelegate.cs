/*
 * Delegate with the signature of IVersionUpdateLogic.StartUpdating: a bool and an out error
 * message.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public delegate bool StartUpdatingDelegate(out ErrorMessage errorMessage);
