namespace Shared.Http.Exceptions;

/// HTTP 412: precondition failed.
public class HttpPreconditionFailedException(string body, string message) : HttpException(412, body, message);
