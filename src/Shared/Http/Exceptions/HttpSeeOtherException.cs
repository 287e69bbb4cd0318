namespace Shared.Http.Exceptions;

/// HTTP 303: external sign-in required.
public class HttpSeeOtherException(string body, string message) : HttpException(303, body, message);
