namespace Shared.Base.Exceptions;

/// The gateway has no session for this client: sign in to it again.
public class SessionNotFoundException() : Exception("The gateway has no session for this client.");
