namespace Shared.Http.Exceptions;

/// HTTP 404: not found.
public class HttpNotFoundException(string body, string message) : HttpException(404, body, message);
