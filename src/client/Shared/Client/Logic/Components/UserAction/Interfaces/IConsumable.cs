namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// Something to show the user that becomes a user action in the Action Center.
public interface IConsumable
{
}
