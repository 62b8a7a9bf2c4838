namespace JoinIn.Tests;

/// <summary>JoinInLauncher2.Browser and the launcher shim, run as built under their runtimes.</summary>
public class ProgramsTests
{
    private static string[] WaitForLines(string file)
    {
        for (var i = 0; i < 100 && !File.Exists(file); i++)
        {
            Thread.Sleep(100);
        }
        Thread.Sleep(200);
        return File.ReadAllLines(file);
    }

    [Fact]
    public void BrowserLauncher_PassesEveryArgumentUnchanged()
    {
        var output = Support.Output("JoinInLauncher2.Browser", "net10.0");
        var recorded = Path.Combine(output, "joininbrowser.args");
        File.Delete(recorded);

        var (code, _) = Support.Run("dotnet", output, ["JoinInLauncher2.Browser.dll", "a b", "--c"]);

        Assert.Equal(0, code);
        Assert.Equal(["a b", "--c"], WaitForLines(recorded));
    }

    [Fact]
    public void LauncherShim_StartsApplicationLauncherWithJoinedArguments_AndNothingWhenAbsent()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var shim = Path.Combine(folder, "JoinInLauncherDummy.exe");
        File.Copy(Path.Combine(Support.Output("JoinInLauncher2/src/JoinInLauncherDummy", "net48"), "JoinInLauncherDummy.exe"), shim);
        Environment.SetEnvironmentVariable("MONO_IOMAP", "all");

        Assert.Equal(0, Support.Run("mono", folder, [shim, "--reloadAll"]).Code);

        var application = Directory.CreateDirectory(Path.Combine(folder, "Application")).FullName;
        var recorder = Path.Combine(application, "JoinInLauncher.exe");
        File.WriteAllText(recorder, "#!/bin/sh\nfor a in \"$@\"; do echo \"$a\"; done > \"$(dirname \"$0\")/args.txt\"\n");
        File.SetUnixFileMode(recorder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        Assert.Equal(0, Support.Run("mono", folder, [shim, "--windowname=SA", "two words"]).Code);
        Assert.Equal(["--windowname=SA", "two words"], WaitForLines(Path.Combine(application, "args.txt")));
    }
}
