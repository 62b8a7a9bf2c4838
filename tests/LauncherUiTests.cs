using System.Text;
using System.Text.RegularExpressions;
using JoinInLauncher2;
using JoinInLauncher2.Common;
using JoinInLauncher2.Common.Services;
using JoinInLauncher2.Common.Utilities;
using JoinInLauncher2.Services;
using JoinInLauncher2.Utilities;
using Moq;

namespace JoinIn.Tests;

/// <summary>The launcher's plain classes: the startup decision, the update run and the browser's start.</summary>
public class LauncherUiTests
{
    private readonly string programData = Directory.CreateTempSubdirectory().FullName;
    private readonly Mock<IFileEnvironment> fileEnvironment = new();
    private readonly Mock<IProcessHandler> processHandler = new();
    private readonly Mock<IProcessLock> processLock = new();
    private readonly Mock<IMachineDetails> machineDetails = new();
    private readonly Mock<IAppConfig> appConfig = new();

    public LauncherUiTests()
    {
        fileEnvironment.Setup(x => x.ProgramDataFolder).Returns(programData);
        fileEnvironment.Setup(x => x.ExecutableFolder).Returns("/app");
        processLock.Setup(x => x.Lock()).Returns(true);
        machineDetails.Setup(x => x.Id).Returns("MACHINE");
    }

    private static Mock<IArguementManager> Arguments(params string[] args)
    {
        var mock = new Mock<IArguementManager>();
        mock.Setup(x => x.GetAll()).Returns(args);
        mock.Setup(x => x.Contains(It.IsAny<string>())).Returns((string arg) => args.Contains(arg));
        mock.Setup(x => x.Contains(It.IsAny<Regex>())).Returns((Regex regex) => args.Any(regex.IsMatch));
        return mock;
    }

    private static Task<Stream> Body(string text) => Task.FromResult<Stream>(new MemoryStream(Encoding.UTF8.GetBytes(text)));

    private Mock<LauncherProcess> ProcessMock() => new(appConfig.Object, null!, null!, fileEnvironment.Object, null!, null!);

    private LauncherUiRunner Runner(LauncherProcess process, IArguementManager arguments, IFileIO? fileIO = null)
        => new(process, appConfig.Object, arguments, fileEnvironment.Object, fileIO ?? new FileIO(), machineDetails.Object, processHandler.Object, processLock.Object);

    [Fact]
    public void Run_UpdatesWithProgressAndLog_RestartsHelper_AndOpensBrowser()
    {
        const string content = "config contents";
        var checksum = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(content)));
        var http = new Mock<IHttpCaller>();
        http.Setup(x => x.AddRequestParameter(It.IsAny<string>(), It.IsAny<string>())).Returns(http.Object);
        http.Setup(x => x.SendRequest(HttpRequestMethod.GET, "http://server/renrenia/v1/configurations/7/version"))
            .Returns(() => Body($"{{\"data\":{{\"config_file_name\":\"config.json\",\"config_file_version\":2,\"config_file_path\":\"http://server/config\",\"config_file_checksum\":\"{checksum}\"}}}}"));
        http.Setup(x => x.SendRequest(HttpRequestMethod.GET, "http://server/config")).Returns(() => Body(content));
        appConfig.Setup(x => x.BaseUrl).Returns("http://server");
        appConfig.Setup(x => x.BuildId).Returns(7);
        appConfig.Setup(x => x.Token).Returns("token");
        processHandler.Setup(x => x.IsProcessRunning("JoinInLauncher2.Background")).Returns(true);
        var logger = new Mock<IDownloadLogger>();
        var uiUpdater = new Mock<IUiUpdater>();
        var arguments = new ArguementManager(["--windowname=SA"]);
        var fileIO = new FileIO();
        var checksumValidator = new ChecksumValidator();
        var process = new LauncherProcessUI(appConfig.Object, checksumValidator,
            new FileDownloader(http.Object, fileIO, checksumValidator, new ZipFileHandler()), fileEnvironment.Object, fileIO,
            http.Object, logger.Object, processLock.Object, uiUpdater.Object, new LauncherProcessUIOptions(arguments));

        Runner(process, new ArguementManager()).Run();

        Assert.Equal(content, File.ReadAllText(Path.Combine(programData, "renrenia", "config.json")));
        Assert.Contains("\"config_file_version\": 2", File.ReadAllText(Path.Combine(programData, "renrenia", "configRecord.json")));
        uiUpdater.Verify(x => x.UpdateMessageBox("Preparing for updates"));
        uiUpdater.Verify(x => x.UpdateMessageBox("Downloading config.json"));
        logger.Verify(x => x.LogDownload("config.json", true));
        processHandler.Verify(x => x.KillProcess("JoinInLauncher2.Background"));
        processHandler.Verify(x => x.RunProcess(Path.Combine("/app", "JoinInLauncher2.Background.exe"), "--JoinInState=on"));
        processHandler.Verify(x => x.RunProcess(Path.Combine("/app", "JoinInLauncher2.Browser.exe"),
            new[] { "--windowname=SA", "--OldMachineID=MACHINE", "--disable-gpu-compositing" }));
        processLock.Verify(x => x.Release(), Times.Exactly(2));
    }

    [Theory]
    [InlineData(new[] { "--reloadAll" }, true, true)]
    [InlineData(new[] { "--windowname=SA" }, true, false)]
    [InlineData(new[] { "--renrenia_mode=grid" }, false, true)]
    [InlineData(new[] { "--windowname=SA" }, false, true)]
    [InlineData(new[] { "--other" }, false, false)]
    public void CheckIfLauncherProcessShouldRun_FollowsItsOrder(string[] args, bool browserRunning, bool expected)
    {
        processHandler.Setup(x => x.IsProcessRunning("joininbrowser")).Returns(browserRunning);
        var startup = new LauncherUiStartup(Arguments(args).Object, fileEnvironment.Object, Mock.Of<IProcessHalter>(), processHandler.Object, processLock.Object);

        Assert.Equal(expected, startup.CheckIfLauncherProcessShouldRun());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HaltIfMultipleInstancesAreRunning_PausesOnlyForAnotherInstance(bool running)
    {
        var halter = new Mock<IProcessHalter>();
        processHandler.Setup(x => x.IsProcessRunning()).Returns(running);

        new LauncherUiStartup(Arguments().Object, fileEnvironment.Object, halter.Object, processHandler.Object, processLock.Object)
            .HaltIfMultipleInstancesAreRunning();

        halter.Verify(x => x.Halt(TimeSpan.FromSeconds(1)), Times.Exactly(running ? 1 : 0));
        processLock.Verify(x => x.Release(), Times.Exactly(running ? 1 : 0));
    }

    [Theory]
    [InlineData("token", new[] { "--x", "--OldMachineID=MACHINE", "--disable-gpu-compositing" })]
    [InlineData(null, new[] { "--x", "--disable-gpu-compositing" })]
    public void OpenBrowser_AddsMachineIdOnlyWithToken(string? token, string[] expected)
    {
        appConfig.Setup(x => x.Token).Returns(token);

        Runner(ProcessMock().Object, Arguments("--x").Object).OpenBrowser();

        processHandler.Verify(x => x.RunProcess(Path.Combine("/app", "JoinInLauncher2.Browser.exe"), expected));
        machineDetails.Verify(x => x.Id, Times.Exactly(token == null ? 0 : 1));
    }

    [Fact]
    public void Run_ReloadAll_DeletesLocalRecord_AndOpensNothing()
    {
        var process = ProcessMock();
        var fileIO = new Mock<IFileIO>();

        Runner(process.Object, Arguments("--reloadAll").Object, fileIO.Object).Run();

        fileIO.Verify(x => x.Delete(Path.Combine(programData, "renrenia", "configRecord.json")));
        process.Verify(x => x.RunProcess());
        processHandler.Verify(x => x.RunProcess(It.IsAny<string>(), It.IsAny<string[]>()), Times.Never);
    }

    [Fact]
    public void Run_NoBackground_StartsNoHelper()
    {
        Runner(ProcessMock().Object, Arguments("--NoBackground").Object).Run();

        processHandler.Verify(x => x.RunProcess(It.IsAny<string>(), It.IsAny<string[]>()), Times.Once);
        processHandler.Verify(x => x.RunProcess(Path.Combine("/app", "JoinInLauncher2.Browser.exe"), It.IsAny<string[]>()));
    }

    [Fact]
    public void RunProcess_WithoutTheLock_DownloadsNothing()
    {
        processLock.Setup(x => x.Lock()).Returns(false);
        var http = new Mock<IHttpCaller>();
        var process = new LauncherProcessUI(appConfig.Object, Mock.Of<IChecksumValidator>(), Mock.Of<IFileDownloader>(), fileEnvironment.Object,
            Mock.Of<IFileIO>(), http.Object, Mock.Of<IDownloadLogger>(), processLock.Object, Mock.Of<IUiUpdater>());

        process.RunProcess();

        http.Verify(x => x.SendRequest(It.IsAny<HttpRequestMethod>(), It.IsAny<string>()), Times.Never);
        processLock.Verify(x => x.Release(), Times.Never);
    }

    [Fact]
    public void ProcessLock_LeftByAnOwnerThatEnded_IsTakenAndReleased()
    {
        Mutex? left = null;
        var owner = new Thread(() => (left = new Mutex(false, "JoinIn_Launcher_2_Process_Lock")).WaitOne());
        owner.Start();
        owner.Join();

        var leftBehind = new ProcessLock();
        Assert.True(leftBehind.Lock());
        leftBehind.Release();
        left!.Dispose();
    }

    [Theory]
    [InlineData(new[] { "--windowname=SA" }, true, true)]
    [InlineData(new[] { "--reloadAll" }, true, true)]
    [InlineData(new[] { "--other" }, true, false)]
    [InlineData(new[] { "--other" }, false, true)]
    public void DownloadPagesets_OnlyWithSaOrReloadAll_UnlessNoneExist(string[] args, bool localPagesetExists, bool downloads)
    {
        var downloader = new Mock<IFileDownloader>();
        downloader.Setup(x => x.DownloadZip(It.IsAny<string>(), It.IsAny<string>(), It.IsAny<string?>())).Returns(true);
        var process = new LauncherProcessUI(appConfig.Object, Mock.Of<IChecksumValidator>(), downloader.Object, fileEnvironment.Object,
            Mock.Of<IFileIO>(), Mock.Of<IHttpCaller>(), Mock.Of<IDownloadLogger>(), processLock.Object, Mock.Of<IUiUpdater>(),
            new LauncherProcessUIOptions(Arguments(args).Object));
        var server = new ConfigRecord(Newtonsoft.Json.Linq.JObject.Parse(
            "{\"list_of_applications\":[{\"name\":\"Grid\",\"pagesets\":[{\"type\":\"pages\",\"version\":2,\"pageset_path\":\"http://server/p\"}]}]}"));
        var local = new ConfigRecord(Newtonsoft.Json.Linq.JObject.Parse(
            localPagesetExists ? "{\"list_of_pagesets\":[{\"name\":\"Grid pages\",\"version\":1}]}" : "{}"), RecordSource.Local);

        process.DownloadPagesets(server, local);

        downloader.Verify(x => x.DownloadZip("http://server/p", It.IsAny<string>(), null), Times.Exactly(downloads ? 1 : 0));
    }

    [Theory]
    [InlineData("1", "TDG13", true)]
    [InlineData("1", "Laptop", false)]
    [InlineData("0", "TDG13", false)]
    [InlineData(null, "TDG13", false)]
    public void Blocker_NeedsProtectionOnAndListedModel(string? protection, string model, bool blocked)
    {
        var registry = new Mock<IRegistryIO>();
        registry.Setup(x => x.Read(@"HKEY_CURRENT_USER\Software\Lovelysoft\InTouchLock", "IsProtectionActive")).Returns(protection);
        machineDetails.Setup(x => x.Names).Returns([model]);

        Assert.Equal(blocked, new ThirdPartyBlockerTobii(Mock.Of<IErrorWindowDisplay>(), machineDetails.Object, registry.Object).IsBlocked());
    }

    [Fact]
    public void StartupUri_NamesAPageOfTheBuiltLauncher()
    {
        var startupUri = Regex.Match(File.ReadAllText(Path.Combine(Support.Root, "JoinInLauncher2", "src", "App.xaml")), "StartupUri=\"([^\"]+)\"").Groups[1].Value;
        var assembly = new System.Runtime.Loader.AssemblyLoadContext(null, true)
            .LoadFromAssemblyPath(Path.Combine(Support.Output("JoinInLauncher2", "net10.0-windows"), "JoinInLauncher.dll"));
        using var resources = new System.Resources.ResourceReader(assembly.GetManifestResourceStream("JoinInLauncher.g.resources")!);

        Assert.Contains(Path.ChangeExtension(startupUri, ".baml").ToLowerInvariant(), resources.Cast<System.Collections.DictionaryEntry>().Select(x => (string)x.Key));
    }
}
