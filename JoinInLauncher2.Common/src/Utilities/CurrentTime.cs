/*
 * Returns local wall-clock time through DateTime.Now behind an interface.
 */
using System.Diagnostics.CodeAnalysis;

namespace JoinInLauncher2.Common.Utilities;

[ExcludeFromCodeCoverage]
public class CurrentTime : ICurrentTime
{
  public DateTime Get() => DateTime.Now;
}
