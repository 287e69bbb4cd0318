namespace Shared.Client.Logic.Components.Ui.Types;

/// An error shown to the user.
public class ErrorMessage
{
    public ErrorMessage(string message)
    {
        Message = message;
    }

    public string Message { get; }

    public override string ToString() => Message;
}
