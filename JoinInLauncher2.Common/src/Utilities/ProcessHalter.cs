/*
 * Blocks the calling thread for the given time with Thread.Sleep.
 */
using System.Diagnostics.CodeAnalysis;

namespace JoinInLauncher2.Common.Utilities;

[ExcludeFromCodeCoverage(Justification = "Cannot test internal system's function")]
public class ProcessHalter : IProcessHalter
{
    public void Halt(TimeSpan time)
    {
        Thread.Sleep(time);
    }
}
