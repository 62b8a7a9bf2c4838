/*
 * Starts, detects and kills processes by name through System.Diagnostics.Process.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace JoinInLauncher2.Common.Utilities;

[ExcludeFromCodeCoverage(Justification = "Has external dependencies, no long term value")]
public class ProcessHandler : IProcessHandler
{
    public void RunProcess(string filePath, params string[] args)
    {
        // A missing executable is ignored without any error.
        if (!File.Exists(filePath))
        {
            return;
        }
        Process.Start(filePath, args);
    }
    public bool IsProcessRunning()
    {
        // The current process counts under its own name, so another instance exists only when more
        // than one is found.
        return Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1;
    }
    public bool IsProcessRunning(string processName)
    {
        if (processName == Process.GetCurrentProcess().ProcessName)
        {
            return IsProcessRunning();
        }
        return Process.GetProcessesByName(processName).Length > 0;
    }
    public void KillProcess(string processName)
    {
        Process[] processes = Process.GetProcessesByName(processName);
        // Queries again after each kill until none remain, so processes started in the meantime
        // are killed too.
        while (processes.Length != 0)
        {
            processes[0].Kill();
            processes = Process.GetProcessesByName(processName);
        }
    }
}
