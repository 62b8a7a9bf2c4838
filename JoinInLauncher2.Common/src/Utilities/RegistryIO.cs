/*
 * Reads and writes string values under full registry key paths. A missing value reads as null, and
 * values are written as strings.
 */
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;

namespace JoinInLauncher2.Common.Utilities;

[ExcludeFromCodeCoverage(Justification = "This handler has no long term value")]
public class RegistryIO : IRegistryIO
{
    public string? Read(string path, string key)
    {
        return Registry.GetValue(path, key, null)?.ToString();
    }
    public void Write(string path, string key, string value)
    {
        Registry.SetValue(path, key, value);
    }
}
