using System.Threading;

/// <summary>
/// The Win32 call of the original module that the database code waits with.
/// </summary>
internal static class Module1
{
    /// <summary>
    /// Waits ms milliseconds. No asynchronous procedure calls are queued on .NET threads, so
    /// the wait is never cut short: returns 0 like the Win32 call when the time has elapsed.
    /// </summary>
    internal static int SleepEx(int ms, int alertable)
    {
        Thread.Sleep(ms);
        return 0;
    }
}
