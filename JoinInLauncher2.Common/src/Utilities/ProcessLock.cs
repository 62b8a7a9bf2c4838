/*
 * Wraps a named mutex so that only one holder at a time, across processes opening the same name,
 * runs the guarded work. The mutex starts unowned and is taken through Lock or TryLock.
 */
using System.Diagnostics.CodeAnalysis;

namespace JoinInLauncher2.Common.Utilities;

[ExcludeFromCodeCoverage(Justification = "Has external dependencies, no long term value")]
public class ProcessLock : IProcessLock
{
    private readonly Mutex mutex;
    private const string LOCK_ID = "JoinIn_Launcher_2_Process_Lock";

    public ProcessLock()
    {
        mutex = new Mutex(false, LOCK_ID);
    }

    public bool Lock()
    {
        try
        {
            mutex.WaitOne();
            return true;
        }
        catch (AbandonedMutexException)
        {
            // The wait still hands over the mutex that its last owner left behind.
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
    public void Release()
    {
        mutex.ReleaseMutex();
    }
    public bool TryLock()
    {
        // Waits at most one millisecond. False means another owner holds the mutex.
        return mutex.WaitOne(1);
    }
}
