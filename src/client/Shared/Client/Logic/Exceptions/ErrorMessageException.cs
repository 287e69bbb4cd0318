using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions;

/// A failure whose message is shown to the user.
public class ErrorMessageException : Exception
{
    public ErrorMessageException(string message) : base(message)
    {
        ErrorMessage = new ErrorMessage(message);
    }

    /// The message of the kind of failure, with the Controller's detail when it gave one.
    public ErrorMessageException(string messageType, string? detail) : this(string.IsNullOrEmpty(detail) ? messageType : $"{messageType} ({detail})")
    {
    }

    public ErrorMessage ErrorMessage { get; }
}
