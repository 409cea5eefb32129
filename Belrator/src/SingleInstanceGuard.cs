using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Ixvanix.Common;

public static class SingleInstanceGuard
{
    /// <summary>
    /// Held in a static field so the mutex stays owned, and the claim stays in force, for the life
    /// of the process.
    /// </summary>
    private static Mutex claimedMutex;
    private static readonly TimeSpan ClaimTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    /// Claim the one data folder before anything reads or writes it.
    public static bool TryClaimInstance(string mutexName, Func<bool> handOffToRunningInstance)
    {
        // A running instance that takes the hand-off means this one should stop, which is what
        // true tells the caller.
        if (handOffToRunningInstance()) return true;

        if (TryAcquireMutex(mutexName)) return false;

        // The owner may be starting up or shutting down, so both the hand-off and the mutex are
        // retried every 250 ms for up to 30 s.
        DateTime deadline = DateTime.UtcNow + ClaimTimeout;
        while (DateTime.UtcNow < deadline)
        {
            Thread.Sleep(PollInterval);
            if (handOffToRunningInstance()) return true;
            if (TryAcquireMutex(mutexName)) return false;
        }

        // Returning false here means this process goes on starting while another still holds the
        // data folder.
        ErrorLogger.LogFatal("Single instance", new TimeoutException(string.Format("The data folder is claimed by another Belrator that did not answer within {0:0} s; starting another", ClaimTimeout.TotalSeconds)));
        return false;
    }

    private static bool TryAcquireMutex(string mutexName)
    {
        // WaitOne(0) only tests the mutex and never blocks, so a failed attempt is disposed at
        // once and a new one is made on the next poll.
        Mutex mutex = new Mutex(false, mutexName);
        try
        {
            if (!mutex.WaitOne(0))
            {
                mutex.Dispose();
                return false;
            }
        }
        catch (AbandonedMutexException)
        {
            // The last owner was killed rather than closed. Windows handed the mutex on anyway, and that is exactly what stops one killed instance from wedging every launch after it.
        }
        claimedMutex = mutex;
        return true;
    }
}
