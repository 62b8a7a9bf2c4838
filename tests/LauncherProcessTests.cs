using System.Diagnostics;
using JoinInLauncher2.Common;
using JoinInLauncher2.Common.Services;
using JoinInLauncher2.Common.Utilities;
using Moq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JoinIn.Tests;

/// <summary>
/// The update job of JoinInLauncher2.Common: LauncherProcess put together as its Program does, against the config server stand-in
/// (stubs/configserver/server.py) serving a temporary folder; the program data folder is a temporary one.
/// </summary>
public sealed class LauncherProcessTests : IDisposable
{
    private const string EndOfRun = "end-of-run";
    private readonly string served = NewFolder();
    private readonly string programData = NewFolder();
    private readonly List<string> requests = new();
    private readonly HttpClient client = new();
    private Process? server;
    private string baseUrl = "";

    private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "joinin-update-" + Guid.NewGuid().ToString("N"))).FullName;

    private string Local(string path) => Path.Combine(programData, "renrenia", path);

    private void Serve(string path, string text)
    {
        var file = Path.Combine(served, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    private void Versions(params string[] lines) => File.WriteAllLines(Path.Combine(served, "versions.txt"), lines);

    /// <summary>A config file, two supported files, two extensions and an application with a page set.</summary>
    private void StandardFolder()
    {
        Versions("# kind | name | version", "config | config.json | 1", "file | settings.ini | 1", "file | help.txt | 1",
            "extension | site helper | 1", "extension | renrenia toolbar pages | 1", "pageset | Communicator | standard | 1");
        Serve("config/config.json", "{\"language\": \"en\"}");
        Serve("files/settings.ini", "scale=100");
        Serve("files/help.txt", "help");
        Serve("extensions/site helper/manifest.json", "{\"name\": \"site helper\"}");
        Serve("extensions/site helper/Readme.txt", "readme");
        Serve("extensions/site helper/scripts/content.js", "content();");
        Serve("extensions/site helper/scripts/content-old.js", "old();");
        Serve("extensions/site helper/scripts_2/a.js", "a();");
        Serve("extensions/renrenia toolbar pages/toolbar.html", "<html></html>");
        Serve("extensions/renrenia toolbar pages/toolbar.css", "body {}");
        Serve("pagesets/Communicator standard/pages/home.json", "{\"page\": \"home\"}");
    }

    private void StartServer()
    {
        var info = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in new[] { Path.Combine(Support.Root, "stubs", "configserver", "server.py"), "--port", "0", "--root", served })
        {
            info.ArgumentList.Add(arg);
        }
        server = Process.Start(info)!;
        server.ErrorDataReceived += (_, e) =>
        {
            lock (requests)
            {
                requests.Add(e.Data ?? "");
            }
        };
        server.BeginErrorReadLine();
        baseUrl = "http://127.0.0.1:" + server.StandardOutput.ReadLine()!.Split(':').Last();
        WriteAppConfig("null");
    }

    private void WriteAppConfig(string token)
    {
        Directory.CreateDirectory(Local(""));
        File.WriteAllText(Local("app_config.json"), new JObject { ["base_url"] = baseUrl, ["build_id"] = 12, ["token"] = token }.ToString());
    }

    private IFileEnvironment Environment()
    {
        var environment = new Mock<IFileEnvironment>();
        environment.Setup(x => x.ProgramDataFolder).Returns(programData);
        return environment.Object;
    }

    /// <summary>Runs the update job as Program does and gives back the paths the stand-in was asked for.</summary>
    private List<string> Run()
    {
        var fileEnvironment = Environment();
        IFileIO fileIo = new FileIO();
        IHttpCaller httpCaller = new HttpCaller();
        IChecksumValidator checksumValidator = new ChecksumValidator();
        var fileDownloader = new FileDownloader(httpCaller, fileIo, checksumValidator, new ZipFileHandler());
        new LauncherProcess(new AppConfig(fileIo, fileEnvironment), checksumValidator, fileDownloader, fileEnvironment, fileIo, httpCaller)
            .RunProcess();

        // The stand-in logs each request before answering it: once this one is in, all of the run's are.
        client.GetAsync(baseUrl + "/" + EndOfRun).Wait();
        Assert.True(SpinWait.SpinUntil(() => { lock (requests) { return requests.Any(x => x.Contains(EndOfRun)); } }, 10000));
        lock (requests)
        {
            var paths = requests.Where(x => x.Contains("\"GET /") && !x.Contains(EndOfRun))
                .Select(x => Uri.UnescapeDataString(x.Split(' ')[6].Split('?')[0])).ToList();
            requests.Clear();
            return paths;
        }
    }

    private JObject Record() => JObject.Parse(File.ReadAllText(Local("configRecord.json")));

    private static JObject? Listed(JObject record, string list, string key, string name)
        => record[list]!.Children<JObject>().FirstOrDefault(x => (string?)x[key] == name);

    private static int Version(JObject? item) => (int)item!["version"]!;

    [Fact]
    public void UpdateJob_FirstRunBringsEverythingListed_TheToolbarPagesIntoToolbar_AndRecordsIt()
    {
        StandardFolder();
        StartServer();

        var paths = Run();

        Assert.Equal(7, paths.Count);
        Assert.Equal("{\"language\": \"en\"}", File.ReadAllText(Local("config.json")));
        Assert.Equal("scale=100", File.ReadAllText(Local("settings.ini")));
        Assert.Equal("help", File.ReadAllText(Local("help.txt")));
        Assert.Equal("old();", File.ReadAllText(Local("extensions/site helper/scripts/content-old.js")));
        Assert.Equal("a();", File.ReadAllText(Local("extensions/site helper/scripts_2/a.js")));
        Assert.Equal("{\"page\": \"home\"}", File.ReadAllText(Local("toolbar/Apps/Communicator standard/pages/home.json")));
        Assert.True(File.Exists(Local("toolbar/toolbar.html")));
        Assert.True(File.Exists(Local("toolbar/toolbar.css")));
        Assert.False(Directory.Exists(Local("extensions/renrenia toolbar pages")));
        Assert.Empty(Directory.GetFiles(programData, "*.zip", SearchOption.AllDirectories));

        var record = Record();
        Assert.Equal(1, (int)record["config_file_version"]!);
        Assert.Equal(1, Version(Listed(record, "list_of_supported_files", "file_name", "settings.ini")));
        Assert.Equal(1, Version(Listed(record, "list_of_supported_files", "file_name", "help.txt")));
        Assert.Equal(1, Version(Listed(record, "list_of_extensions", "supported_site_name", "site helper")));
        var toolbar = Listed(record, "list_of_extensions", "supported_site_name", "renrenia toolbar pages");
        Assert.Equal(1, Version(toolbar));
        Assert.Equal(Local("toolbar"), (string?)toolbar!["extension_path"]);
        Assert.Equal(1, Version(Listed(record, "list_of_pagesets", "name", "Communicator standard")));

        // The local record reads back the same.
        Assert.Equal(File.ReadAllText(Local("configRecord.json")), new ConfigRecord(record, RecordSource.Local).ConvertToLocalJson().ToString());
    }

    [Fact]
    public void LaterRuns_DownloadNothing_UntilAVersionIsRaised_ThenThatItemAlone()
    {
        StandardFolder();
        StartServer();
        Run();
        var firstRecord = Record();

        Assert.Equal(["/renrenia/v1/configurations/12/version"], Run());
        Assert.True(JToken.DeepEquals(firstRecord, Record()));

        Serve("extensions/site helper/scripts/content.js", "content(2);");
        Versions(File.ReadAllLines(Path.Combine(served, "versions.txt")).Select(x => x.Replace("site helper | 1", "site helper | 2")).ToArray());

        Assert.Equal(["/renrenia/v1/configurations/12/version", "/extensions/site helper.zip"], Run());
        Assert.Equal("content(2);", File.ReadAllText(Local("extensions/site helper/scripts/content.js")));
        Assert.Equal(2, Version(Listed(Record(), "list_of_extensions", "supported_site_name", "site helper")));
    }

    [Fact]
    public async Task ChecksumMismatch_IsTriedDownloadAttemptsTimes_AndNotRecordedAsDownloaded()
    {
        StandardFolder();
        StartServer();
        // The stand-in fixes each version's checksum when first listing it: change the files after that.
        await client.GetStringAsync(baseUrl + "/renrenia/v1/configurations/12/version");
        Serve("files/help.txt", "changed");
        Serve("extensions/site helper/manifest.json", "changed");

        var paths = Run();

        Assert.Equal(LauncherProcess.DOWNLOAD_ATTEMPTS, paths.Count(x => x == "/files/help.txt"));
        Assert.Equal(LauncherProcess.DOWNLOAD_ATTEMPTS, paths.Count(x => x == "/extensions/site helper.zip"));
        Assert.False(File.Exists(Local("help.txt")));
        var record = Record();
        Assert.Equal(-1, Version(Listed(record, "list_of_supported_files", "file_name", "help.txt")));
        Assert.Equal(-1, Version(Listed(record, "list_of_extensions", "supported_site_name", "site helper")));
        Assert.Equal(1, Version(Listed(record, "list_of_supported_files", "file_name", "settings.ini")));
    }

    [Fact]
    public void ServerList_BoundsTheLocalFolders_NameLeavingItsFolderSkipped_UnlistedExtensionDeleted()
    {
        StandardFolder();
        Serve("outside.txt", "outside");
        File.AppendAllLines(Path.Combine(served, "versions.txt"), ["file | ../outside.txt | 1"]);
        StartServer();

        var paths = Run();

        Assert.DoesNotContain(paths, x => x.Contains("outside"));
        Assert.False(File.Exists(Path.Combine(programData, "outside.txt")));
        Assert.Null(Listed(Record(), "list_of_supported_files", "file_name", "../outside.txt"));
        Assert.True(Directory.Exists(Local("extensions/site helper")));

        Versions(File.ReadAllLines(Path.Combine(served, "versions.txt")).Where(x => !x.Contains("site helper")).ToArray());
        Run();

        Assert.False(Directory.Exists(Local("extensions/site helper")));
        Assert.Null(Listed(Record(), "list_of_extensions", "supported_site_name", "site helper"));
        Assert.NotNull(Listed(Record(), "list_of_extensions", "supported_site_name", "renrenia toolbar pages"));
    }

    [Fact]
    public void AppConfig_TokenNullMeansNoToken()
    {
        baseUrl = "http://127.0.0.1:1";
        WriteAppConfig("null");

        var appConfig = new AppConfig(new FileIO(), Environment());

        Assert.Null(appConfig.Token);
        Assert.Equal("http://127.0.0.1:1", appConfig.BaseUrl);
        Assert.Equal(12, appConfig.BuildId);
    }

    public void Dispose()
    {
        if (server != null)
        {
            server.Kill();
            server.WaitForExit();
            server.Dispose();
        }
        client.Dispose();
        Directory.Delete(served, true);
        Directory.Delete(programData, true);
    }
}
