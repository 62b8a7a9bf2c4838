/*
 * Abstractions for the clock, file system, HTTP calls, logging, sleeping, processes, a
 * cross-process lock, the registry and zip extraction. Services such as FileDownloader, AppConfig
 * and DownloadLogger receive these through their constructors.
 */
namespace JoinInLauncher2.Common.Utilities;

public enum HttpRequestMethod
{
    GET,
}

public interface IChecksumValidator
{
    bool IsFileValid(string checksum, Stream file);
    bool IsArchiveValid(string checksum, IEnumerable<(string, Stream)> files);
}

public interface ICurrentTime
{
    DateTime Get();
}

public interface IFileEnvironment
{
    string ExecutableFolder { get; }
    string ProgramDataFolder { get; }
}

public interface IFileIO
{
    Stream Read(string filePath);
    /// <summary>
    /// Each tuple pairs a file path with an open stream. The caller disposes the streams, as
    /// FileDownloader does.
    /// </summary>
    IEnumerable<(string, Stream)> ReadFolder(string folderPath);
    void Write(string filePath, Stream contents);
    Task<bool> WriteAsync(string filePath, Stream contents);
    void Delete(string filePath);
    void DeleteFolder(string folderPath);
    bool Exists(string path);
}

public interface IHttpCaller
{
    Task<Stream> SendRequest(HttpRequestMethod method, string url);
    /// <summary>
    /// Returns an IHttpCaller, so parameter calls can be chained before SendRequest.
    /// </summary>
    IHttpCaller AddRequestParameter(string key, string value);
}

public interface ILogger
{
    void Log(params string?[] args);
}

public interface IProcessHalter
{
    void Halt(TimeSpan time);
}

public interface IProcessHandler
{
    void RunProcess(string filePath, params string[] args);
    bool IsProcessRunning();
    bool IsProcessRunning(string processName);
    void KillProcess(string processName);
}

public interface IProcessLock
{
    /// <summary>
    /// TryLock makes one short attempt, while Lock waits until it gets the lock. Release follows a
    /// successful lock.
    /// </summary>
    bool TryLock();
    bool Lock();
    void Release();
}

public interface IRegistryIO
{
    void Write(string path, string key, string value);
    string? Read(string path, string key);
}

public interface IZipFileHandler
{
    void Extract(string zipFilePath, string extractionFolderPath);
}
