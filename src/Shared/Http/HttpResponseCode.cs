namespace Shared.Http;

public static class HttpResponseCode
{
    /// True when the server rejected what the user entered, rather than failing itself.
    public static bool IsHttpErrorInvalidInput(int statusCode) => statusCode is >= 400 and < 500;
}
