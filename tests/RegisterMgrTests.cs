using System.Diagnostics;
using Xunit;

namespace JoinIn.Tests;

/// <summary>
/// RegisterMgr's machine registration, run under mono on the X display of the environment from a folder holding
/// Join-In/Application/joininbrowser.exe (Mono's ProgramFiles is ""). No licence server answers here.
/// </summary>
[Collection("X display")]
public class RegisterMgrTests
{
    private static readonly string Exe = Path.Combine(Support.Output("RegisterMgr", "net48"), "RegisterMgr.exe");

    /// <summary>The browser's stand-in, which prints the machine id.</summary>
    private static void PlaceBrowser(string dir)
    {
        var browser = Path.Combine(dir, "Join-In", "Application", "joininbrowser.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(browser)!);
        File.Copy(Path.Combine(Support.Root, "stubs", "joininbrowser", "joininbrowser.exe"), browser);
    }

    private static (int Code, string Out, TimeSpan Took) Register(params string[] args)
    {
        var dir = Directory.CreateTempSubdirectory("register").FullName;
        PlaceBrowser(dir);
        var clock = Stopwatch.StartNew();
        var (code, output) = Support.Run("mono", dir, args.Prepend(Exe), 30000);
        return (code, output, clock.Elapsed);
    }

    [Fact]
    public void Refused_PrintsUnsuccessfulAndTheBoxClosesItselfAfterFiveSeconds()
    {
        var (code, output, took) = Register();

        Assert.Equal(0, code);
        Assert.Equal("Registration unsuccessful", output.Trim());
        Assert.InRange(took.TotalSeconds, 5, 15);
    }

    [Fact]
    public void Silent_PrintsAndShowsNothing()
    {
        var (code, output, took) = Register("--silent");

        Assert.Equal(0, code);
        Assert.Equal("", output);
        Assert.True(took.TotalSeconds < 5);
    }
}
