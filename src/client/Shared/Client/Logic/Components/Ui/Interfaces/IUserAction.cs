namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// An action the UI shows by its id.
public interface IUserAction : IAction
{
    string Id { get; }
    bool Active { get; }
    bool Dismissable { get; }
    bool NotSupported { get; }
    void Activate();
    void Deactivate();
}
