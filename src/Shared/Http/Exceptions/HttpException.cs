namespace Shared.Http.Exceptions;

/// A non-success HTTP answer; Body is the raw (JSON) error body.
public class HttpException : Exception
{
    public HttpException(int statusCode, string body, string message) : base(message)
    {
        StatusCode = statusCode;
        Body = body;
    }

    public int StatusCode { get; }
    public string Body { get; }
}
