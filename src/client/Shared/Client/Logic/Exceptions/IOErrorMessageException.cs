namespace Shared.Client.Logic.Exceptions;

/// A network failure shown to the user; the operation may be retried.
public class IOErrorMessageException(string message) : ErrorMessageException(message);
