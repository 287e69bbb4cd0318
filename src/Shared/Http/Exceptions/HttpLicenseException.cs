namespace Shared.Http.Exceptions;

/// HTTP 402: license limit reached.
public class HttpLicenseException(string body, string message) : HttpException(402, body, message);
