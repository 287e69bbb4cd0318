namespace Shared.Http.Exceptions;

/// HTTP 406: not acceptable.
public class HttpNotAcceptableException(string body, string message) : HttpException(406, body, message);
