namespace Ralnovia.Core.Recognition;

/// <summary>The wait before retrying a failed model download.</summary>
/// <remarks>
/// Grows from 2 minutes to an hour and stays there, so that a
/// download that fails straight away does not keep hammering the
/// user's connection.
/// </remarks>
public static class ModelRetry
{
    private static readonly int[] Minutes = [2, 5, 15, 30, 60];

    /// <summary>
    /// Attempt 1 waits 2 minutes and attempt 3 waits 15. Zero or negative counts as attempt 1, and
    /// anything past 5 waits 60.
    /// </summary>
    public static TimeSpan Delay(int attempt) => TimeSpan.FromMinutes(Minutes[Math.Clamp(attempt, 1, Minutes.Length) - 1]);
}
