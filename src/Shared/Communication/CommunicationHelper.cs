/*
 * Each call returns a new token source that cancels after 30 seconds.
 */
namespace Shared.Communication;

public static class CommunicationHelper
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    public static CancellationTokenSource GetTimeoutTokenSource() => new(DefaultTimeout);
}
