/*
 * Wraps each LauncherProcess step in timed console messages. The stopwatch restarts after every
 * message, so each printed time is the time since the previous message, not since the start.
 * DownloadZipFile is reimplemented rather than wrapped so that it can log each try, which means
 * changes to the base retry logic do not reach it.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using JoinInLauncher2.Common.DataModels;
using JoinInLauncher2.Common.Services;
using JoinInLauncher2.Common.Utilities;

namespace JoinInLauncher2.Common;

[ExcludeFromCodeCoverage]
public class LauncherProcessDebug : LauncherProcess
{
  /// <summary>
  /// Started at construction, so the first message shows the time since this object was created.
  /// </summary>
  private readonly Stopwatch stopwatch = Stopwatch.StartNew();

  public LauncherProcessDebug(
    IAppConfig appConfig,
    IChecksumValidator checksumValidator,
    IFileDownloader fileDownloader,
    IFileEnvironment fileEnvironment,
    IFileIO fileIo,
    IHttpCaller httpCaller)
    : base(appConfig, checksumValidator, fileDownloader, fileEnvironment, fileIo, httpCaller)
  {
  }

  /// <summary>
  /// Prints seconds with up to two decimals, for example 1.504 prints as "1.5" and 2 prints as "2",
  /// then restarts the timer.
  /// </summary>
  private void PrintMessage(string message)
  {
    Console.WriteLine("Elapsed: " + stopwatch.Elapsed.TotalSeconds.ToString("0.##") + "\t" + message);
    stopwatch.Restart();
  }

  public override void RunProcess()
  {
    PrintMessage("Starting Process");
    base.RunProcess();
    PrintMessage("Process Finished");
  }

  public override ConfigRecord GetLocalConfigRecord()
  {
    PrintMessage("Getting Local Config Record");
    var result = base.GetLocalConfigRecord();
    PrintMessage("Getting Local Config Record Finished");
    return result;
  }

  public override void ExportLocalConfigRecord(ConfigRecord record)
  {
    PrintMessage("Exporting Local config Record");
    base.ExportLocalConfigRecord(record);
    PrintMessage("Exporting Local Config Record Finished");
  }

  /// <summary>
  /// Logs a failure separately but still returns null, so RunProcess then throws.
  /// </summary>
  public override ConfigRecord? GetConfigRecordFromServer()
  {
    PrintMessage("Getting Server Config Record");
    var result = base.GetConfigRecordFromServer();

    if (result == null)
    {
      PrintMessage("Failed to Get Server Config Record");
      return null;
    }

    PrintMessage("Getting Server Config Record Finished");
    return result;
  }

  public override bool DownloadConfigFile(TrackedFile serverRecord, TrackedFile localRecord)
  {
    PrintMessage("Downloading Config File");
    var result = base.DownloadConfigFile(serverRecord, localRecord);
    PrintMessage("Downloading Config File Finished");
    return result;
  }

  /// <summary>
  /// The base method returns a list it has already filled, so the finished message is printed only
  /// after all downloads complete.
  /// </summary>
  public override IEnumerable<string> DownloadExtensions(ConfigRecord serverRecord, ConfigRecord localRecord)
  {
    PrintMessage("Downloading Extensions");
    var result = base.DownloadExtensions(serverRecord, localRecord);
    PrintMessage("Downloading Extensions Finished");

    return result;
  }

  public override IEnumerable<string> DownloadSupportedFiles(ConfigRecord serverRecord, ConfigRecord localRecord)
  {
    PrintMessage("Downloading Supported Files");
    var result = base.DownloadSupportedFiles(serverRecord, localRecord);
    PrintMessage("Downloading Supported Files Finished");
    return result;
  }

  public override IEnumerable<string> DownloadPagesets(ConfigRecord serverRecord, ConfigRecord localRecord)
  {
    PrintMessage("Downloading Pagesets");
    var result = base.DownloadPagesets(serverRecord, localRecord);
    PrintMessage("Downloading Pagesets Finished");
    return result;
  }

  public override bool DownloadSingleFile(TrackedFile serverFileRecord, TrackedFile localFileRecord)
  {
    PrintMessage($"Downloading {serverFileRecord.Name}");
    var result = base.DownloadSingleFile(serverFileRecord, localFileRecord);
    PrintMessage($"Downloading {serverFileRecord.Name} Finished");
    return result;
  }

  /// <summary>
  /// Same loop as the base, with tries numbered from 1 up to DOWNLOAD_ATTEMPTS in the log.
  /// </summary>
  public override bool DownloadZipFile(TrackedFile serverFileRecord, TrackedFile localFileRecord)
  {
    var zipLocation = localFileRecord.Location + ".zip";

    for (var i = 0; i < DOWNLOAD_ATTEMPTS; ++i)
    {
      PrintMessage($"Downloading {serverFileRecord.Name} Attempt #{i + 1}");

      if (!fileDownloader.DownloadZip(serverFileRecord.Location, zipLocation, serverFileRecord.Checksum))
      {
        continue;
      }

      localFileRecord.Checksum = serverFileRecord.Checksum;
      localFileRecord.Version = serverFileRecord.Version;
      localFileRecord.Name = serverFileRecord.Name;

      PrintMessage($"Downloading {serverFileRecord.Name} Finished");
      return true;
    }

    PrintMessage($"Downloading {serverFileRecord.Name} Failed");
    return false;
  }

  /// <summary>
  /// Also runs for entries without a checksum, which the base skips, so these messages can show
  /// near-zero times.
  /// </summary>
  public override void VerifyDownloadedFile(TrackedFile file)
  {
    PrintMessage($"Verifying {file.Name}");
    base.VerifyDownloadedFile(file);
    PrintMessage($"Verifying {file.Name} Finished");
  }

  public override void VerifyDownloadedFolder(TrackedFile folder)
  {
    PrintMessage($"Verifying {folder.Name}");
    base.VerifyDownloadedFolder(folder);
    PrintMessage($"Verifying {folder.Name} Finished");
  }
}
