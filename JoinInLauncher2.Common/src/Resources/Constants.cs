/*
 * Shared literal settings: a date format, a registry location with default timeouts, process and
 * executable names, relative data paths, an API route template and command-line flags. The
 * relative paths are joined with Path.Combine, so they use the platform's separator. AppConfig
 * roots the app config path in the program data folder.
 */
using System.Text.RegularExpressions;

namespace JoinInLauncher2.Common.Resources;

public static class Constants
{
    public static class DateTimeFormats
    {
        /// <summary>
        /// In .NET custom formats "/" and ":" are replaced by the current culture's date and time
        /// separators.
        /// </summary>
        public static string Simple { get; } = "yyyy/MM/dd HH:mm:ss";
    }
    public static class Timeout
    {
        public static string RegistryPath { get; } = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Renrenia\Background";
        public static string BrowserActiveKey { get; } = "BackgroundJoinInRunning";
        public static string BrowserInactiveKey { get; } = "BackgroundJoinInNotRunning";
        public static int BrowserActiveDefault { get; } = 15;
        public static int BrowserInactiveDefault { get; } = 180;
        /// <summary>
        /// The two defaults above are bare integers. This delay is a TimeSpan of ten minutes.
        /// </summary>
        public static TimeSpan FirstBackgroundActivationDelay { get; } = TimeSpan.FromMinutes(10);
    }
    public static class ProcessNames
    {
        public static string JoinInBrowser { get; } = "joininbrowser";
        public static string LauncherBackground { get; } = "JoinInLauncher2.Background";
    }
    public static class FilesInSameFolder
    {
        public static string JoinInBrowser { get; } = "JoinInBrowser.exe";
        public static string LauncherBackground { get; } = "JoinInLauncher2.Background.exe";
        public static string LauncherBrowser { get; } = "JoinInLauncher2.Browser.exe";
    }
    public static class RenreniaFiles
    {
        public static string RenreniaFolder { get; } = "renrenia";
        /// <summary>
        /// Static property initializers run in text order. RenreniaFolder and ToolbarFolder must
        /// stay above the paths built from them, or Path.Combine would receive null.
        /// </summary>
        public static string AppConfig { get; } = Path.Combine(RenreniaFolder, "app_config.json");
        public static string ConfigRecord { get; } = Path.Combine(RenreniaFolder, "configRecord.json");
        public static string ConfigFile { get; } = Path.Combine(RenreniaFolder, "config.json");
        public static string ExtensionsFolder { get; } = Path.Combine(RenreniaFolder, "extensions");
        public static string ToolbarFolder { get; } = Path.Combine(RenreniaFolder, "toolbar");
        public static string PagesetFolder { get; } = Path.Combine(ToolbarFolder, "Apps");
    }
    public static class RenreniaUrls
    {
        public static string ApiPrefix { get; } = "/renrenia";
        /// <summary>
        /// Holds a {0} placeholder for composite formatting. For example, "abc" gives a route
        /// ending in /configurations/abc/version.
        /// </summary>
        public static string ConfigRecord { get; } = ApiPrefix + "/v1/configurations/{0}/version";
    }
    public static class Flags
    {
        /// <summary>
        /// Matches the flag followed by any run of ASCII letters and digits, including none. It is
        /// not anchored, so it also matches inside a longer argument.
        /// </summary>
        public static Regex RenreniaMode { get; } = new Regex(@"--renrenia_mode=[0-9a-zA-Z]*");
        public static string JoinInOn { get; } = "--JoinInState=on";
        /// <summary>
        /// Ends in "=", so the value is appended directly after it.
        /// </summary>
        public static string OldMachineId { get; } = "--OldMachineID=";
        public static string ReloadAll { get; } = "--reloadAll";
        public static string WindowNameSA { get; } = "--windowname=SA";
        public static string NoBackground { get; } = "--NoBackground";
    }
}
