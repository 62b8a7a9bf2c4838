/*
 * Runs the screen capture program: it prepares the log file and data folders, reads its settings
 * from the command line or from a settings file, saves the current clipboard text to a file, and
 * then runs one ScreenCapturer capture mode. The log must be initialized first and the paths set
 * before parsing, because parsing reads the settings file and fills missing output paths from the
 * temp folder. Any error in the arguments ends the process with code -1, and a failed capture ends
 * it with -2. Log messages go both to a shared log file, which is cleared on each start, and to
 * the console.
 */
using JoinIn.ScreenCapture.Model;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using static System.Console;
using static JoinIn.ScreenCapture.Model.ScreenCapturer;
using JoinIn.ScreenCapture.Helpers;

namespace JoinIn.ScreenCapture
{
    internal sealed class Program
    {
        #region Constants

        /// <summary>
        /// Capture modes picked by the mode= argument; Default and AutoG3 both lead to
        /// ScreenCapturer.AutomaticCapture.
        /// </summary>
        private enum Mode : uint
        {
            Default = 0,
            Manual = 1,
            AutoG3 = 2,
            Auto = 3,
        }

        #endregion

        #region Properties, Indexers & Events

        /// <summary>
        /// Folder under the common application data directory that holds the log, the settings file
        /// and the Temp folder.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        private static String _dataPath;

        /// <summary>
        /// Temp folder inside _dataPath, used by ValidateData for the default output files.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        private static String _tempPath;

        /// <summary>
        /// Settings file that is read only when the program starts with no arguments.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        private static String _iniPath;

        [EditorBrowsable(EditorBrowsableState.Never)]
        private static String _logFilePath;

        #endregion

        #region Methods

        /// <summary>
        /// STAThread is needed because SaveClipboardText uses the Windows Forms clipboard, which
        /// requires a single-threaded apartment. Returns 0 on success; failures leave through
        /// Environment.Exit instead of this return.
        /// </summary>
        [STAThread]
        private static Int32 Main(string[] args)
        {
            // InitLog must run before DeleteLog and every Log call, since it sets _logFilePath.
            InitLog();
            DeleteLog();

            // Written with sameline set, so the fresh log does not begin with an empty line.
            Log($"Join-In Screen Capturer [v{Version}] launched.", true);

            SetPaths();
            ParseCommandLineArguments(args, out var mode, out var filePathClipboardText, out var filePathScreenShot, out var rectangle);
            // The clipboard text is saved before any capture runs.
            SaveClipboardText(filePathClipboardText);

            var result = false;
            switch (mode)
            {
                case Mode.Auto:
                    result = ScreenCapturer.CaptureAnything(filePathScreenShot);
                    break;
                case Mode.AutoG3:
                    result = ScreenCapturer.AutomaticCapture(filePathScreenShot);
                    break;
                case Mode.Manual:
                    result = ScreenCapturer.ManualCapture(filePathScreenShot, rectangle);
                    break;
                case Mode.Default:
                default:
                    result = ScreenCapturer.AutomaticCapture(filePathScreenShot);
                    break;
            }

            if (!result)
            {
                Log("Smth went wrong. Application terminated.");
                Environment.Exit(-2);
            }

            Log($"Join-In Screen Capturer [v{Version}] successfully closed.");

            return 0;
        }
        /// <summary>
        /// Fills the mode, both output paths and the capture rectangle from args. With no args it
        /// reads the settings file, splits it on newlines and spaces, and parses the pieces in a
        /// nested call with inner set; if that file is missing, the Auto mode is used. Any parse or
        /// validation error logs the usage text and ends the process with -1, so it only returns
        /// with valid values.
        /// </summary>
        private static void ParseCommandLineArguments(string[] args, out Mode mode, out String filePathClipboardText, out String filePathScreenShot, out System.Drawing.Rectangle rectangle, bool inner = false)
        {
            mode = Mode.Default;

            filePathScreenShot = null;
            filePathClipboardText = null;

            rectangle = System.Drawing.Rectangle.Empty;

            try
            {
                if (!inner)
                    Log("Checking command-line arguments...");

                if (args == null || args.Length < 1)
                {
                    if (inner)
                        throw new Exception("Not enough command-line arguments");

                    Log("Default launch mode.");
                    mode = Mode.Default;

                    if (!File.Exists(_iniPath))
                    {
                        mode = Mode.Auto;
                    }
                    else
                    {
                        var content = File.ReadAllText(_iniPath);

                        if (String.IsNullOrWhiteSpace(content))
                            throw new ArgumentNullException("Launch arguments are not specified");

                        // With inner set, an empty token list throws instead of reading the file
                        // again, so the nested call can never recurse a second time.
                        ParseCommandLineArguments(content.Split(new string[] { Environment.NewLine, " " }, StringSplitOptions.RemoveEmptyEntries), out mode, out filePathClipboardText, out filePathScreenShot, out rectangle, true);
                    }

                    ValidateData(ref filePathClipboardText, ref filePathScreenShot);
                }
                else
                {
                    Log("Retrieving command-line arguments...");

                    int left = 0, top = 0, right = 0, bottom = 0;

                    for (int i = 0; i < args.Length; i++)
                    {
                        // Lowercasing lets flags like "-F" or "Top=5" match, while the paths after
                        // -f and -f2 are read from args unchanged.
                        var arg = args[i].ToLowerInvariant();

                        if (arg.StartsWith("top="))
                            top = Int32.Parse(arg.Substring("top=".Length));
                        else if (arg.StartsWith("left="))
                            left = Int32.Parse(arg.Substring("left=".Length));
                        else if (arg.StartsWith("right="))
                            right = Int32.Parse(arg.Substring("right=".Length));
                        else if (arg.StartsWith("bottom="))
                            bottom = Int32.Parse(arg.Substring("bottom=".Length));
                        else
                            switch (arg.Replace(" ", ""))
                            {
                                case "mode=auto": mode = Mode.Auto; break;
                                case "mode=g3": mode = Mode.AutoG3; break;
                                case "mode=coordinates": mode = Mode.Manual; break;
                                // args[++i] consumes the following argument; when the flag is
                                // last, the out-of-range index is caught below and the process
                                // exits with -1.
                                case "-f": filePathScreenShot = Path.GetFullPath(args[++i]); WriteLine($"File: {filePathScreenShot}."); break;
                                case "-f2": filePathClipboardText = Path.GetFullPath(args[++i]); WriteLine($"File2: {filePathClipboardText}."); break;
                                case "-l": left = Int32.Parse(args[++i]); break;
                                case "-t": top = Int32.Parse(args[++i]); break;
                                case "-r": right = Int32.Parse(args[++i]); break;
                                case "-b": bottom = Int32.Parse(args[++i]); break;
                                default: throw new Exception($"'{args[i]}' not supported.");
                            }
                    }

                    // Every mode except Auto needs a rectangle of positive size, including Default
                    // with no coordinates given, which fails here. FromLTRB with left=10, top=20,
                    // right=110, bottom=70 gives a 100x50 rectangle; right equal to left gives
                    // width 0 and is rejected.
                    if (mode != Mode.Auto)
                    {
                        rectangle = System.Drawing.Rectangle.FromLTRB(left, top, right, bottom);

                        if (rectangle.Width <= 0 || rectangle.Height <= 0)
                            throw new Exception($"{rectangle} not supported.");
                        Log($"Capture rectangle: {rectangle}.");
                    }

                    Log("Command-line arguments checked.");

                    ValidateData(ref filePathClipboardText, ref filePathScreenShot);
                }
            }
            catch (Exception ex)
            {
                Log(ex);
                Log($"{Environment.NewLine}Supported command-line arguments:" +
                    $"{Environment.NewLine}mode=g3" +
                    $"{Environment.NewLine}mode=coordinates" +
                    $"{Environment.NewLine}-f filename" +
                    $"{Environment.NewLine}left=xx" +
                    $"{Environment.NewLine}top=yy" +
                    $"{Environment.NewLine}right=ww" +
                    $"{Environment.NewLine}bottom=zz" +
                    $"{Environment.NewLine}Where xx, yy, ww, zz are integer coordinates.");
                Environment.Exit(-1);
            }
        }
        /// <summary>
        /// Creates the data and Temp folders when they are missing and sets the settings file path;
        /// ParseCommandLineArguments and ValidateData depend on these paths.
        /// </summary>
        private static void SetPaths()
        {
            _dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "renrenia");
            if (!Directory.Exists(_dataPath))
                Directory.CreateDirectory(_dataPath);

            _tempPath = Path.Combine(_dataPath, "Temp");
            if (!Directory.Exists(_tempPath))
                Directory.CreateDirectory(_tempPath);
            ScreenCapturer.TempPath = "";

            _iniPath = Path.Combine(_dataPath, "ScreenCapture.txt");
        }
        /// <summary>
        /// Replaces a missing or blank output path with a default file in the Temp folder, so both
        /// paths are always set after parsing.
        /// </summary>
        private static void ValidateData(ref String filePathClipboardText, ref String filePathScreenShot)
        {
            if (String.IsNullOrWhiteSpace(filePathScreenShot))
                filePathScreenShot = Path.Combine(_tempPath, "SymbolSentence.png");

            if (String.IsNullOrWhiteSpace(filePathClipboardText))
                filePathClipboardText = Path.Combine(_tempPath, "SymbolSentence.txt");

        }
        /// <summary>
        /// Writes the current clipboard text to filePath; if the clipboard holds no text, an empty
        /// file is still written, replacing any earlier content. Errors are only logged, so the
        /// capture still runs.
        /// </summary>
        private static void SaveClipboardText(String filePath)
        {
            if (String.IsNullOrWhiteSpace(filePath))
                return;

            try
            {
                String text = null;
                if (Clipboard.ContainsText())
                    text = Clipboard.GetText();
                File.WriteAllText(filePath, text);
            }
            catch (Exception ex)
            {
                Log($"Clipboard text saving error : {ex}.");
            }
        }

        #endregion

        #region Log

        /// <summary>
        /// Uses the same folder as SetPaths but creates it on its own, because logging starts
        /// before SetPaths runs. On failure _logFilePath stays null and later writes to the log
        /// fail.
        /// </summary>
        private static void InitLog()
        {
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "renrenia");
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                _logFilePath = Path.Combine(path, "ScreenCapture.log");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
        }
        /// <summary>
        /// Clears the previous run's log so the file holds only the current run.
        /// </summary>
        private static void DeleteLog()
        {
            try
            {
                File.Delete(_logFilePath);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
        }
        /// <summary>
        /// Unless sameline is set, a newline is written before the message, so each entry starts on
        /// its own line. Failures go to standard error and are never rethrown.
        /// </summary>
        internal static void Log(String message, Boolean sameline = false)
        {
            try
            {
                if (sameline)
                {
                    File.AppendAllText(_logFilePath, message ?? "", Encoding.UTF8);
                    Write(message);
                }
                else
                {
                    File.AppendAllText(_logFilePath, Environment.NewLine + message, Encoding.UTF8);
                    WriteLine(message);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
        }
        /// <summary>
        /// Writes the exception text to the log file and to standard error rather than standard
        /// output.
        /// </summary>
        internal static void Log(Exception e)
        {
            try
            {
                File.AppendAllText(_logFilePath, $"{Environment.NewLine}{e}", Encoding.UTF8);
                Console.Error.WriteLine(e);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
        }

        #endregion

        /// <summary>
        /// Reads the entry assembly's file version; if the attribute is missing, FirstOrDefault
        /// yields null, the exception is caught, and a fixed version string is returned instead.
        /// </summary>
        public static String Version
        {
            get
            {
                try
                {
                    return Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute)).OfType<AssemblyFileVersionAttribute>().FirstOrDefault().Version;
                }
                catch (Exception)
                {
                    return "1.0.0.7";
                }
            }
        }
    }
}
