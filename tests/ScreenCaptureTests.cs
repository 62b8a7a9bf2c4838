using System.Diagnostics;
using Xunit;

namespace JoinIn.Tests;

/// <summary>
/// JoinIn.ScreenCapture's screen capture, run under mono on the X display of the environment. A small X client shows a
/// dark 800×600 window at (40,30), focused, with a light 400×300 panel at (140,110) on the screen, and
/// owns the clipboard with a text.
/// </summary>
[Collection("X display")]
public class ScreenCaptureTests : IClassFixture<ScreenCaptureTests.PanelScreen>
{
    private static readonly string Exe = Path.Combine(Support.Output("JoinIn.ScreenCapture", "net48"), "JoinInScreenCapture.exe");
    private static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "renrenia");
    private readonly string dir = Directory.CreateTempSubdirectory("capture").FullName;

    private (int Code, string Out) Capture(params string[] args) => Support.Run("mono", dir, args.Prepend(Exe));

    [Fact]
    public void CoordinatesMode_SavesThatRectangle()
    {
        var (code, _) = Capture("mode=coordinates", "left=10", "top=20", "right=310", "bottom=220", "-f", "a.png");

        Assert.Equal(0, code);
        Assert.Equal((300, 200), Support.PngSize(Path.Combine(dir, "a.png")));
    }

    [Fact]
    public void FlagForm_GivesTheSamePictureAsNameValueForm()
    {
        Capture("mode=coordinates", "left=100", "top=80", "right=300", "bottom=250", "-f", "named.png");
        Capture("mode=coordinates", "-l", "100", "-t", "80", "-r", "300", "-b", "250", "-f", "flags.png");

        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "named.png")), File.ReadAllBytes(Path.Combine(dir, "flags.png")));
    }

    [Theory]
    [InlineData("mode=coordinates left=10 top=0 right=10 bottom=5")]
    [InlineData("--unknown")]
    public void BadArguments_ExitMinusOneWithTheUsageInTheLog(string args)
    {
        var (code, _) = Capture(args.Split(' '));

        Assert.Equal(255, code);
        Assert.Contains("Supported command-line arguments", File.ReadAllText(Path.Combine(DataFolder, "ScreenCapture.log")));
    }

    [Fact]
    public void NoArguments_TakeTheSettingsFileArguments()
    {
        var settings = Path.Combine(DataFolder, "ScreenCapture.txt");
        File.WriteAllText(settings, "mode=coordinates -l 0 -t 0\n-r 50 -b 40 -f " + Path.Combine(dir, "settings.png"));
        try
        {
            Assert.Equal(0, Capture().Code);
            Assert.Equal((50, 40), Support.PngSize(Path.Combine(dir, "settings.png")));
        }
        finally
        {
            File.Delete(settings);
        }
    }

    [Fact]
    public void ClipboardText_LandsInTheF2File()
    {
        Capture("mode=coordinates", "left=0", "top=0", "right=5", "bottom=5", "-f", "b.png", "-f2", "clip.txt");

        Assert.Equal(PanelScreen.ClipboardText, File.ReadAllText(Path.Combine(dir, "clip.txt")));
    }

    [Fact]
    public void AutoMode_SavesThePanelCutFromTheForegroundWindow()
    {
        var (code, _) = Capture("mode=auto", "-f", "auto.png");

        Assert.Equal(0, code);
        var (width, height) = Support.PngSize(Path.Combine(dir, "auto.png"));
        Assert.InRange(width, 396, 400);
        Assert.InRange(height, 296, 300);
        Capture("mode=coordinates", "left=140", "top=110", $"right={140 + width}", $"bottom={110 + height}", "-f", "panel.png");
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "panel.png")), File.ReadAllBytes(Path.Combine(dir, "auto.png")));
    }

    [Fact]
    public void G3Mode_WithoutGrid3_ExitsMinusTwo()
    {
        var (code, output) = Capture("mode=g3", "left=0", "top=0", "right=10", "bottom=10");

        Assert.Equal(254, code);
        Assert.Contains("Grid3 not found.", output);
    }

    /// <summary>Builds the X client (gcc, Xlib) and keeps it running while the class's tests run.</summary>
    public sealed class PanelScreen : IDisposable
    {
        public const string ClipboardText = "clipboard text ü";

        private const string Source = """
            #include <X11/Xlib.h>
            #include <X11/Xatom.h>
            #include <stdio.h>
            #include <string.h>
            int main(int argc, char **argv)
            {
                Display *d = XOpenDisplay(0);
                Window w = XCreateSimpleWindow(d, DefaultRootWindow(d), 40, 30, 800, 600, 0, 0, 0x202020);
                XMapWindow(d, XCreateSimpleWindow(d, w, 100, 80, 400, 300, 0, 0, 0xf0f0f0));
                XMapWindow(d, w);
                XSync(d, 0);
                XSetInputFocus(d, w, RevertToParent, CurrentTime);
                Atom utf8 = XInternAtom(d, "UTF8_STRING", 0);
                XSetSelectionOwner(d, XInternAtom(d, "CLIPBOARD", 0), w, CurrentTime);
                XSync(d, 0);
                puts("ready");
                fflush(stdout);
                for (XEvent e;;)
                {
                    XNextEvent(d, &e);
                    if (e.type != SelectionRequest)
                        continue;
                    XSelectionRequestEvent q = e.xselectionrequest;
                    XSelectionEvent n = { SelectionNotify, 0, 1, d, q.requestor, q.selection, q.target, None, q.time };
                    if (q.target == utf8 || q.target == XA_STRING)
                    {
                        XChangeProperty(d, q.requestor, q.property, q.target, 8, PropModeReplace, (unsigned char *)argv[1], strlen(argv[1]));
                        n.property = q.property;
                    }
                    XSendEvent(d, q.requestor, 0, 0, (XEvent *)&n);
                    XFlush(d);
                }
            }
            """;

        private readonly Process process;

        public PanelScreen()
        {
            var dir = Directory.CreateTempSubdirectory("panel").FullName;
            File.WriteAllText(Path.Combine(dir, "panel.c"), Source);
            Assert.Equal(0, Support.Run("gcc", dir, ["-o", "panel", "panel.c", "-lX11"]).Code);
            var info = new ProcessStartInfo(Path.Combine(dir, "panel")) { RedirectStandardOutput = true };
            info.ArgumentList.Add(ClipboardText);
            process = Process.Start(info)!;
            Assert.Equal("ready", process.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }
}
