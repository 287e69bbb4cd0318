namespace Shared.Http.Exceptions;

/// HTTP 401: unauthorized.
public class HttpUnauthorizedException(string body, string message) : HttpException(401, body, message);
