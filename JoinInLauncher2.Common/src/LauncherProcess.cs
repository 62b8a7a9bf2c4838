/*
 * Brings the program-data folder in line with the record the server publishes. It fetches the
 * server config record and loads the local record from disk, which is empty if the file is missing
 * or unreadable. It then compares versions for the config file, supported files, extensions and
 * pagesets, downloads newer entries and deletes extensions the server no longer lists. Both
 * records are shared across these steps, and each step changes the local record's TrackedFile
 * entries (Location, Checksum, Version, Name), so the record exported last reflects what
 * succeeded. Local entries whose checksum no longer matches disk get version -1, so they are
 * downloaded again.
 */
using JoinInLauncher2.Common.DataModels;
using JoinInLauncher2.Common.ExtensionClasses;
using static JoinInLauncher2.Common.Resources.Constants;
using JoinInLauncher2.Common.Services;
using JoinInLauncher2.Common.Utilities;
using Newtonsoft.Json.Linq;

namespace JoinInLauncher2.Common;

// ReSharper disable once HollowTypeName as a workaround for testing with Moq
public class LauncherProcess
{
  /// <summary>
  /// Number of tries DownloadSingleFile and DownloadZipFile make; after three failed tries the
  /// local entry is left unchanged and false is returned.
  /// </summary>
  public const int DOWNLOAD_ATTEMPTS = 3;
  protected readonly IAppConfig appConfig;
  protected readonly IChecksumValidator checksumValidator;
  protected readonly IFileDownloader fileDownloader;
  protected readonly IFileEnvironment fileEnvironment;
  protected readonly IFileIO fileIo;
  protected readonly IHttpCaller httpCaller;
  /// <summary>
  /// Maps a server extension name to a folder under program data; after such an extension
  /// downloads, HandleDownloadIrregularity moves its files into that folder. Keys use the default
  /// case-sensitive comparer.
  /// </summary>
  private readonly Dictionary<string, string> downloadIrregulars;

  public LauncherProcess(
    IAppConfig appConfig,
    IChecksumValidator checksumValidator,
    IFileDownloader fileDownloader,
    IFileEnvironment fileEnvironment,
    IFileIO fileIo,
    IHttpCaller httpCaller)
  {
    this.appConfig = appConfig;
    this.checksumValidator = checksumValidator;
    this.fileDownloader = fileDownloader;
    this.fileEnvironment = fileEnvironment;
    this.fileIo = fileIo;
    this.httpCaller = httpCaller;
    downloadIrregulars = InitDownloadIrregulars();
  }

  private static Dictionary<string, string> InitDownloadIrregulars()
    => new()
    {
      {
        "renrenia toolbar pages", RenreniaFiles.ToolbarFolder
      }
    };

  /// <summary>
  /// Throws HttpRequestException before touching anything locally if the server record cannot be
  /// fetched or has no "data" object. Extensions are downloaded before DeleteUnrecordedExtensions,
  /// which only checks names, so entries just added for server extensions survive. The record is
  /// exported only if no earlier step throws; otherwise the old record file stays on disk.
  /// </summary>
  public virtual void RunProcess()
  {
    var serverRecord = GetConfigRecordFromServer() ?? throw new HttpRequestException("Could not connect to server");
    var localRecord = GetLocalConfigRecord();

    DownloadConfigFile(serverRecord.ConfigFile, localRecord.ConfigFile);
    DownloadSupportedFiles(serverRecord, localRecord);
    DownloadExtensions(serverRecord, localRecord);
    DeleteUnrecordedExtensions(serverRecord, localRecord);
    DownloadPagesets(serverRecord, localRecord);

    ExportLocalConfigRecord(localRecord);
  }

  /// <summary>
  /// Any read or parse failure yields an empty record, so every server entry then looks new. With
  /// FileIO a missing file reads as an empty stream, which JObject.Parse rejects, landing in the
  /// catch.
  /// </summary>
  public virtual ConfigRecord GetLocalConfigRecord()
  {
    try
    {
      var path = GetLocalPath(RenreniaFiles.ConfigRecord);
      using var stream = fileIo.Read(path);
      var config = JObject.Parse(stream.GetString());

      return new ConfigRecord(config, RecordSource.Local);
    }
    catch (Exception)
    {
      return new ConfigRecord(new JObject(), RecordSource.Local);
    }
  }

  /// <summary>
  /// Serializes the record into a memory stream and replaces the record file with it. The writer is
  /// flushed so the text reaches the memory stream before it is read.
  /// </summary>
  public virtual void ExportLocalConfigRecord(ConfigRecord record)
  {
    var json = record.ConvertToLocalJson();

    using Stream stream = new MemoryStream();
    using var sw = new StreamWriter(stream);
    sw.Write(json.ToString());
    sw.Flush();
    // FileIO.Write sizes its buffer from Length but reads from Position, so without rewinding, the
    // file would be filled with zero bytes instead of the JSON.
    stream.Position = 0;

    fileIo.Delete(GetLocalPath(RenreniaFiles.ConfigRecord));
    fileIo.Write(GetLocalPath(RenreniaFiles.ConfigRecord), stream);
  }

  /// <summary>
  /// The URL is BaseUrl plus the ConfigRecord template formatted with BuildId, and the call blocks
  /// until the response arrives. Any failure returns null, including a response whose "data" field
  /// is missing or not a JSON object.
  /// </summary>
  public virtual ConfigRecord? GetConfigRecordFromServer()
  {
    try
    {
      var url = appConfig.BaseUrl + string.Format(RenreniaUrls.ConfigRecord, appConfig.BuildId);

      // Queued right before SendRequest because HttpCaller clears its pending parameters on every
      // send, so this one applies only to this request.
      httpCaller.AddRequestParameter("window_name", "SA");

      var requestTask = httpCaller.SendRequest(HttpRequestMethod.GET, url);
      requestTask.Wait();

      using var stream = requestTask.Result;
      return JObject.Parse(stream.GetString())["data"] is not JObject record
        ? null
        : new ConfigRecord(record, RecordSource.Server);
    }
    catch (Exception)
    {
      return null;
    }
  }

  /// <summary>
  /// Points the local entry at the fixed config path and re-verifies it before comparing. Example:
  /// server 5, local 5 with a valid checksum gives no download and false; if the local file is
  /// corrupt, its version becomes -1, which is less than 5, so it downloads.
  /// </summary>
  public virtual bool DownloadConfigFile(TrackedFile serverRecord, TrackedFile localRecord)
  {
    localRecord.Location = GetLocalPath(RenreniaFiles.ConfigFile);
    VerifyDownloadedFile(localRecord);

    return serverRecord.Version > localRecord.Version && DownloadSingleFile(serverRecord, localRecord);
  }

  /// <summary>
  /// Returns the names of the extensions that were downloaded. Local folders are verified first, so
  /// corrupt ones compare as version -1 and are fetched again.
  /// </summary>
  public virtual IEnumerable<string> DownloadExtensions(ConfigRecord serverRecord, ConfigRecord localRecord)
  {
    foreach (var extension in localRecord.Extensions)
    {
      VerifyDownloadedFolder(extension);
    }

    var tasks = new List<string>();
    foreach (var serverFile in serverRecord.Extensions)
    {
      // Skips empty names and names that resolve outside the extensions folder, such as "../x".
      if (!IsInsideFolder(RenreniaFiles.ExtensionsFolder, serverFile.Name))
      {
        continue;
      }

      var localFile = localRecord.GetExtensionByName(serverFile.Name);
      if (localFile == null)
      {
        localFile = GetNewTrackedFile(RenreniaFiles.ExtensionsFolder, serverFile.Name);
        // Registered before the download is tried, so the entry stays in the record even if the
        // download fails.
        localRecord.SetExtension(localFile);
      }

      if (!DownloadFileAccordingToRecords(serverFile, localFile, RenreniaFiles.ExtensionsFolder, true, true))
      {
        continue;
      }

      // HandleDownloadIrregularity also clears the checksum, so this entry is no longer verified
      // on later runs.
      if (downloadIrregulars.ContainsKey(serverFile.Name))
      {
        HandleDownloadIrregularity(localFile, downloadIrregulars[serverFile.Name]);
      }

      tasks.Add(serverFile.Name);
    }

    return tasks;
  }

  /// <summary>
  /// Removes local extensions whose names the server no longer lists, deleting both their folders
  /// and their record entries. Matches are collected first so the record's collection is not
  /// changed while it is being enumerated.
  /// </summary>
  public virtual void DeleteUnrecordedExtensions(ConfigRecord serverRecord, ConfigRecord localRecord)
  {
    var extensionsToDelete = new List<TrackedFile>();
    foreach (var extension in localRecord.Extensions)
    {
      if (serverRecord.GetExtensionByName(extension.Name) == null)
      {
        extensionsToDelete.Add(extension);
      }
    }

    foreach (var extension in extensionsToDelete)
    {
      // FileIO.DeleteFolder swallows errors, so the entry leaves the record even if its folder is
      // still on disk.
      fileIo.DeleteFolder(extension.Location);
      localRecord.DeleteExtension(extension);
    }
  }

  /// <summary>
  /// Same flow as DownloadExtensions, but for single files under RenreniaFolder: each is checked
  /// with a file checksum and fetched with DownloadSingleFile, with nothing deleted first. Returns
  /// the names that were downloaded.
  /// </summary>
  public virtual IEnumerable<string> DownloadSupportedFiles(ConfigRecord serverRecord, ConfigRecord localRecord)
  {
    foreach (var supportedFile in localRecord.SupportedFiles)
    {
      VerifyDownloadedFile(supportedFile);
    }

    var tasks = new List<string>();
    foreach (var serverFile in serverRecord.SupportedFiles)
    {
      if (!IsInsideFolder(RenreniaFiles.RenreniaFolder, serverFile.Name))
      {
        continue;
      }

      var localFile = localRecord.GetSupportedFileByName(serverFile.Name);
      if (localFile == null)
      {
        localFile = GetNewTrackedFile(RenreniaFiles.RenreniaFolder, serverFile.Name);
        localRecord.SetSupportedFile(localFile);
      }

      if (DownloadFileAccordingToRecords(serverFile, localFile, RenreniaFiles.RenreniaFolder, false, false))
      {
        tasks.Add(serverFile.Name);
      }
    }

    return tasks;
  }

  /// <summary>
  /// Pagesets are not verified before comparison, and they download as archives. Returns the names
  /// that were downloaded.
  /// </summary>
  public virtual IEnumerable<string> DownloadPagesets(ConfigRecord serverRecord, ConfigRecord localRecord)
  {
    var tasks = new List<string>();
    foreach (var serverFile in serverRecord.Pagesets)
    {
      if (!IsInsideFolder(RenreniaFiles.PagesetFolder, serverFile.Name))
      {
        continue;
      }

      var localFile = localRecord.GetPagesetByName(serverFile.Name);
      if (localFile == null)
      {
        localFile = GetNewTrackedFile(RenreniaFiles.PagesetFolder, serverFile.Name);
        localRecord.SetPageset(localFile);
      }

      if (DownloadFileAccordingToRecords(serverFile, localFile, RenreniaFiles.PagesetFolder, true, true))
      {
        tasks.Add(serverFile.Name);
      }

      // Runs for every pageset whatever the outcome, so the stored Location is the pageset folder
      // root and not the path of that pageset.
      localFile.Location = GetLocalPath(RenreniaFiles.PagesetFolder);
    }

    return tasks;
  }

  /// <summary>
  /// The downloader receives the expected checksum. Only a successful try copies the server's
  /// checksum, version and name onto the local entry.
  /// </summary>
  public virtual bool DownloadSingleFile(TrackedFile serverFileRecord, TrackedFile localFileRecord)
  {
    for (var i = 0; i < DOWNLOAD_ATTEMPTS; ++i)
    {
      if (!fileDownloader.DownloadFile(serverFileRecord.Location, localFileRecord.Location, serverFileRecord.Checksum))
      {
        continue;
      }

      localFileRecord.Checksum = serverFileRecord.Checksum;
      localFileRecord.Version = serverFileRecord.Version;
      localFileRecord.Name = serverFileRecord.Name;

      return true;
    }

    return false;
  }

  /// <summary>
  /// Downloads to the local location with ".zip" appended, for example "Extensions/foo" becomes
  /// "Extensions/foo.zip"; otherwise it uses the same retry and record update as
  /// DownloadSingleFile.
  /// </summary>
  public virtual bool DownloadZipFile(TrackedFile serverFileRecord, TrackedFile localFileRecord)
  {
    var zipLocation = localFileRecord.Location + ".zip";

    for (var i = 0; i < DOWNLOAD_ATTEMPTS; ++i)
    {
      if (!fileDownloader.DownloadZip(serverFileRecord.Location, zipLocation, serverFileRecord.Checksum))
      {
        continue;
      }

      localFileRecord.Checksum = serverFileRecord.Checksum;
      localFileRecord.Version = serverFileRecord.Version;
      localFileRecord.Name = serverFileRecord.Name;

      return true;
    }

    return false;
  }

  /// <summary>
  /// Entries with no checksum, such as new entries or relocated irregular ones, are skipped. A
  /// mismatch sets version -1, so any server version of 0 or more counts as newer.
  /// </summary>
  public virtual void VerifyDownloadedFile(TrackedFile file)
  {
    if (file.Checksum == null)
    {
      return;
    }

    using var stream = fileIo.Read(file.Location);
    if (!checksumValidator.IsFileValid(file.Checksum, stream))
    {
      file.Version = -1;
    }
  }

  /// <summary>
  /// Checks every file read recursively from the folder against one combined archive checksum. The
  /// finally block disposes all the streams even if validation throws.
  /// </summary>
  public virtual void VerifyDownloadedFolder(TrackedFile folder)
  {
    if (folder.Checksum == null)
    {
      return;
    }

    var files = fileIo.ReadFolder(folder.Location);
    try
    {
      if (!checksumValidator.IsArchiveValid(folder.Checksum, files))
      {
        folder.Version = -1;
      }
    }
    finally
    {
      foreach (var file in files.Select(x => x.Item2))
      {
        file.Dispose();
      }
    }
  }

  /// <summary>
  /// Roots a relative path under ProgramDataFolder; Path.Combine returns an absolute second
  /// argument unchanged.
  /// </summary>
  private string GetLocalPath(string path)
  {
    return Path.Combine(fileEnvironment.ProgramDataFolder, path);
  }

  /// <summary>
  /// Both sides are made absolute, and a separator is appended to the base so a sibling such as
  /// "X2" does not match folder "X". Example: folder "X" with name "a/../../b" resolves to
  /// programdata/b, which does not start with programdata/X/, so the result is false.
  /// </summary>
  private bool IsInsideFolder(string folder, string name)
  {
    if (string.IsNullOrEmpty(name))
    {
      return false;
    }

    var basePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(GetLocalPath(folder)));
    var fullPath = Path.GetFullPath(GetLocalPath(Path.Combine(folder, name)));
    return fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// A new entry holds only Name and Location; its null checksum means it is not verified before
  /// its first download.
  /// </summary>
  private TrackedFile GetNewTrackedFile(string path, string name)
    => new()
    {
      Name = name,
      Location = GetLocalPath(Path.Combine(path, name))
    };

  /// <summary>
  /// Returns false and changes nothing unless the server version is strictly greater. Otherwise it
  /// resets Location from the server name and, when isExtension is set, removes an existing folder
  /// first (pagesets pass true as well). It then picks a zip or single-file download.
  /// </summary>
  private bool DownloadFileAccordingToRecords(TrackedFile serverFile, TrackedFile localFile, string path,
    bool isArchive, bool isExtension = false)
  {
    if (serverFile.Version <= localFile.Version)
    {
      return false;
    }

    var localPath = GetLocalPath(Path.Combine(path, serverFile.Name));
    localFile.Location = localPath;
    if (isExtension && fileIo.Exists(localFile.Location))
    {
      fileIo.DeleteFolder(localFile.Location);
    }

    if (isArchive)
    {
      return DownloadZipFile(serverFile, localFile);
    }

    return DownloadSingleFile(serverFile, localFile);
  }

  /// <summary>
  /// Moves every file from the extension folder into newFolder by file name only, so subfolders are
  /// flattened and files with the same name overwrite each other. The emptied folder is then
  /// deleted; with FileIO this succeeds only if no files remain directly in it, and errors are
  /// ignored.
  /// </summary>
  private void HandleDownloadIrregularity(TrackedFile localFile, string newFolder)
  {
    foreach (var (path, stream) in fileIo.ReadFolder(localFile.Location))
    {
      using var fileStream = stream;
      var newLocalPath = GetLocalPath(Path.Combine(newFolder, Path.GetFileName(path)));

      fileIo.Write(newLocalPath, fileStream);
      // Closing before Delete releases the file handle so the source file can be removed.
      fileStream.Close();
      fileIo.Delete(path);
    }

    fileIo.Delete(localFile.Location);
    localFile.Location = GetLocalPath(newFolder);
    localFile.Checksum = null;
  }
}
