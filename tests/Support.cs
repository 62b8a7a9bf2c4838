using System.Buffers.Binary;
using System.Diagnostics;

namespace JoinIn.Tests;

/// <summary>Finds the built programs and runs them.</summary>
public static class Support
{
    public static string Root { get; } = FindRoot();

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "JoinIn.sln")))
        {
            dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        }
        return dir;
    }

    public static string Output(string part, string framework) => Path.Combine(Root, part, "bin", "Debug", framework);

    /// <summary>Runs a program to its end and gives back its exit code and standard output.</summary>
    public static (int Code, string Out) Run(string fileName, string workingDir, IEnumerable<string> args, int timeoutMs = 60000)
    {
        var info = new ProcessStartInfo(fileName) { WorkingDirectory = workingDir, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(timeoutMs))
        {
            process.Kill(true);
            throw new TimeoutException(fileName + " did not end");
        }
        return (process.ExitCode, output.Result);
    }

    /// <summary>Width and height from a PNG's header.</summary>
    public static (int Width, int Height) PngSize(string path)
    {
        var bytes = File.ReadAllBytes(path);
        return (BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20)));
    }
}
