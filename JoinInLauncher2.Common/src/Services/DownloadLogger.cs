/*
 * Writes one log line per download attempt. The line holds the fixed identifier, the current time
 * in the simple format, "Downloaded" or "Failed to Download", and the file name, which Logger
 * joins with commas.
 */
using JoinInLauncher2.Common.Resources;
using JoinInLauncher2.Common.Utilities;

namespace JoinInLauncher2.Common.Services;

public interface IDownloadLogger
{
    void LogDownload(string fileName, bool isSuccessful);
}

public class DownloadLogger : IDownloadLogger
{
    private readonly ILogger logger;
    private readonly ICurrentTime currentTime;
    private readonly string identifier;

    public DownloadLogger(ILogger logger, ICurrentTime currentTime, string identifier)
    {
        this.logger = logger;
        this.currentTime = currentTime;
        this.identifier = identifier;
    }
    public void LogDownload(string fileName, bool isSuccessful)
    {
        var currentTime = this.currentTime.Get();
        var currentTimeString = currentTime.ToString(Constants.DateTimeFormats.Simple);
        var outcome = isSuccessful ? "Downloaded" : "Failed to Download";
        logger.Log(identifier, currentTimeString, outcome, fileName);
    }
}
