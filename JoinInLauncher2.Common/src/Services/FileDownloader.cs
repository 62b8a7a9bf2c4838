/*
 * Fetches a URL through IHttpCaller and stores the result either as a single file or as an
 * unpacked zip, checking a checksum when one is given. Both public methods block on the async
 * calls and turn every exception and every failed check into false. They return true only when all
 * steps finished. FetchFile adds the window_name parameter before each request.
 */
using JoinInLauncher2.Common.Utilities;
using System.IO.Compression;

namespace JoinInLauncher2.Common.Services;

public interface IFileDownloader
{
    public bool DownloadFile(string url, string path, string? checksum);
    public bool DownloadZip(string url, string path, string? checksum);
}

public class FileDownloader : IFileDownloader
{
    private readonly IHttpCaller httpCaller;
    private readonly IFileIO fileIO;
    private readonly IChecksumValidator checksumValidator;
    private readonly IZipFileHandler zip;

    public FileDownloader(IHttpCaller httpCaller, IFileIO fileIO, IChecksumValidator checksumValidator, IZipFileHandler zip)
    {
        this.httpCaller = httpCaller;
        this.fileIO = fileIO;
        this.checksumValidator = checksumValidator;
        this.zip = zip;
    }
    public bool DownloadFile(string url, string path, string? checksum)
    {
        try
        {
            var task = FetchFile(url);
            task.Wait();
            using (var stream = task.Result)
            {
                // A null checksum skips validation. A mismatch returns before anything is written.
                if (checksum != null && !checksumValidator.IsFileValid(checksum, stream))
                {
                    return false;
                }
                // The validator has read the stream, so it is rewound first. The write is awaited
                // so the using block does not dispose the stream too early.
                stream.Position = 0;
                var writeTask = fileIO.WriteAsync(path, stream);
                writeTask.Wait();
            }
        }
        catch (Exception)
        {
            return false;
        }
        return true;
    }
    public bool DownloadZip(string url, string path, string? checksum)
    {
        IEnumerable<(string path, Stream contents)>? files = null;
        try
        {
            var task = FetchFile(url);
            task.Wait();
            using (var stream = task.Result)
            {
                // The archive is saved at the path itself and unpacked into that file's folder.
                fileIO.Write(path, stream);
                zip.Extract(path, Path.GetDirectoryName(path));

                if (checksum != null)
                {
                    // The folder checked is the zip path with ".zip" removed; for example,
                    // C:\data\pack.zip gives C:\data\pack. Only files that land in that folder are
                    // validated.
                    files = fileIO.ReadFolder(path.Replace(".zip", ""));
                    if (!checksumValidator.IsArchiveValid(checksum, files))
                    {
                        return false;
                    }
                }
            }
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            // Runs on every exit. It disposes the streams ReadFolder opened and deletes the zip;
            // extracted files stay in place even when the checksum fails.
            foreach (var stream in files?.Select(x => x.contents) ?? [])
            {
                stream?.Dispose();
            }
            fileIO.Delete(path);
        }
        return true;
    }
    private Task<Stream> FetchFile(string url)
    {
        httpCaller.AddRequestParameter("window_name", "SA");
        return httpCaller.SendRequest(HttpRequestMethod.GET, url);
    }
}
