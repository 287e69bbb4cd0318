using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// Offers the Controller's new profile configuration; accepting it applies it.
public class ProfileConfigurationUpdateAction(Func<Task> applyProfileConfiguration) : UserAction(null, null)
{
    public override void Respond()
    {
        RespondWith(() =>
        {
            applyProfileConfiguration().GetAwaiter().GetResult();
            Log.Info("Profile configuration applied.");
            return null;
        });
    }
}
