namespace DralaLin.Services.Online;

/// <summary>
/// How persistent a caller should be about a server that is not answering, chosen once rather
/// than re-derived per call site.
/// </summary>
public static class Backoff
{
    /// <summary>
    /// A server's Retry-After can be anything a hostile or broken proxy cares to send: negative,
    /// gigantic, NaN or infinite. Bounded here once so no caller can be held hostage by it.
    /// </summary>
    public const double MaxRetryAfterSeconds = 3600;

    /// <summary>
    /// Truncated exponential backoff with jitter, optionally floored by the server's own
    /// Retry-After. Callers supply their own cap so interactive paths stay responsive.
    /// </summary>
    public static double Delay(int failures,
                               double baseSeconds,
                               double maxSeconds,
                               double? retryAfter,
                               double random)
    {
        random = Math.Clamp(random, 0, 1);
        baseSeconds = Math.Max(1, baseSeconds);
        // The cap never falls below the base.
        maxSeconds = Math.Max(baseSeconds, maxSeconds);
        double exponential = Math.Min(maxSeconds,
            baseSeconds * Math.Pow(2, Math.Clamp(failures, 1, 30) - 1));
        double seconds = exponential * (0.5 + 0.5 * random);
        if (retryAfter is { } wait && double.IsFinite(wait) && wait > 0)
        {
            wait = Math.Min(wait, MaxRetryAfterSeconds);
            // The server's wait acts as a floor with up to 25% extra, and it can exceed
            // maxSeconds: a wait of 10 with random 1 gives 12.5.
            seconds = Math.Max(seconds, wait * (1 + 0.25 * random));
        }
        return seconds;
    }

    /// <summary>
    /// Client errors that will not change by retrying, apart from 401, 408, 409 and 429.
    /// </summary>
    public static bool Lasting(ApiResult result)
    {
        int s = result.Status;
        return s is >= 400 and < 500 and not 401 and not 408 and not 409 and not 429;
    }

    /// <summary>Temporary refusals that deserve patience rather than alarm or shrug.</summary>
    public static bool Throttled(ApiResult result) => result.Status is 408 or 429;
}
