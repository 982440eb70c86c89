/*
 * Retry delays for a SignalR client: none before the first retry, then 2, 5 and 10 seconds, then
 * 30 seconds for every later attempt; it never returns null, so retrying never stops.
 */
using System;
using Microsoft.AspNetCore.SignalR.Client;

internal sealed class PersistentSignalRRetryPolicy : IRetryPolicy
{
    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        return GetDelay(retryContext.PreviousRetryCount);
    }

    public static TimeSpan GetDelay(long attempt)
    {
        if (attempt <= 0) return TimeSpan.Zero;
        if (attempt == 1) return TimeSpan.FromSeconds(2);
        if (attempt == 2) return TimeSpan.FromSeconds(5);
        if (attempt == 3) return TimeSpan.FromSeconds(10);

        return TimeSpan.FromSeconds(30);
    }
}
