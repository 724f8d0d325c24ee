namespace DorleLix.Modules.Shared.Services.Machine.Connection;

/// <summary>
/// The rule for retrying a whole XModem upload after one of its attempts fails.
/// </summary>
internal static class XModemRetry
{
    /// <summary>How many times a failing upload is tried before giving up, first attempt included.</summary>
    public const int MaxAttempts = 3;

    /// <summary>
    /// Whether a failed attempt earns another try: only when the board stopped responding,
    /// cancelled the transfer, or the upload failed otherwise.
    /// </summary>
    public static bool ShouldRetry(XModemOutcome outcome)
    {
        // NotReady, CancelledByUser and Completed are never retried.
        return outcome == XModemOutcome.NoProgress
            || outcome == XModemOutcome.BoardCancelled
            || outcome == XModemOutcome.Failed;
    }

    /// <summary>
    /// Runs <paramref name="attempt"/> up to <see cref="MaxAttempts"/> times, pausing between
    /// tries. <paramref name="attempt"/> receives the 1-based attempt number; <paramref name="onRetry"/>
    /// is called with the attempt that just failed, before the pause.
    ///
    /// Returns the final outcome and how many attempts it took.
    /// </summary>
    public static async Task<(XModemOutcome Outcome, int Attempts)> RunAsync(
        Func<int, Task<XModemOutcome>> attempt,
        Func<Task> pauseBeforeRetry,
        Action<int, XModemOutcome>? onRetry = null)
    {
        var outcome = XModemOutcome.Failed;

        for (int number = 1; number <= MaxAttempts; number++)
        {
            outcome = await attempt(number);

            // The last attempt returns even a retryable outcome, so onRetry and the pause run at
            // most MaxAttempts - 1 times (twice for 3).
            if (!ShouldRetry(outcome) || number == MaxAttempts)
            {
                return (outcome, number);
            }

            onRetry?.Invoke(number, outcome);
            await pauseBeforeRetry();
        }

        // This is reached only if MaxAttempts is below 1. Then attempt never runs and Failed is
        // returned.
        return (outcome, MaxAttempts);
    }
}
