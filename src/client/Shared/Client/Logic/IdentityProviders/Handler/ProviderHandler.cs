/*
 * Runs the browser half of a sign-in. StartCallback opens an HTTP listener on a random loopback
 * port, starts ReceiveAsync on it, and returns the sign-in URL with that callback and a fresh
 * random state added. ReceiveAsync answers each request with a small HTML page and hands the query
 * of the first request carrying the matching state to the caller's handler. CleanUp closes the
 * listener, which also ends a pending ReceiveAsync.
 */
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Web;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// Signs in at an external identity provider in the user's browser; the provider's answer comes back to a local
/// callback on 127.0.0.1.
public abstract class ProviderHandler
{
    private HttpListener? _listener;
    private string? _state;

    /// Starts the sign-in; true when the tokens were obtained at once, else onTokenReceived is called when they arrive.
    public abstract bool RenewToken(System.Action onTokenReceived, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing);

    public virtual void CleanUp()
    {
        _listener?.Close();
        _listener = null;
    }

    /// The provider's sign-in page with the local callback that takes the answer.
    protected string StartCallback(string signInUrl, Action<NameValueCollection> onAnswer)
    {
        // Closing any earlier listener first ends its receive loop, so only the latest sign-in can
        // answer.
        CleanUp();
        _state = Guid.NewGuid().ToString("N");
        // Tries random ports until one starts. The filter lets attempts 0 to 9 fail quietly, so an
        // eleventh failure leaves the loop through its exception.
        for (var attempt = 0; _listener == null; attempt++)
        {
            var port = Random.Shared.Next(40000, 60000);
            var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
            try
            {
                listener.Start();
                _listener = listener;
            }
            catch (HttpListenerException) when (attempt < 10)
            {
                listener.Close();
            }
        }

        var callback = $"{_listener.Prefixes.First()}callback";
        _ = ReceiveAsync(_listener, _state, onAnswer);
        var separator = signInUrl.Contains('?') ? '&' : '?';
        return $"{signInUrl}{separator}redirect_uri={Uri.EscapeDataString(callback)}&state={_state}";
    }

    private static async Task ReceiveAsync(HttpListener listener, string state, Action<NameValueCollection> onAnswer)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            var query = HttpUtility.ParseQueryString(context.Request.Url?.Query ?? "");
            // Only the state is checked, not the request path. A request with a wrong state still
            // gets a page, and the loop keeps waiting.
            var expected = query["state"] == state;
            context.Response.ContentType = "text/html";
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(expected
                ? "<html><body>Signed in. You can close this window.</body></html>"
                : "<html><body>This sign-in is not expected.</body></html>"));
            context.Response.Close();
            if (!expected) continue;
            Log.Info("The identity provider answered the sign-in.");
            // After the answer the listener stays open until the next CleanUp or StartCallback.
            onAnswer(query);
            return;
        }
    }
}
