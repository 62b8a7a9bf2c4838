/*
 * Entry point that builds the concrete services by hand and runs the timed launcher process. It
 * prints an exception's message instead of letting it end the program, then prints the total run
 * time in seconds.
 */
using JoinInLauncher2.Common.Services;
using JoinInLauncher2.Common.Utilities;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace JoinInLauncher2.Common;

[ExcludeFromCodeCoverage]
public class Program
{
  public static void Main()
  {
    var stopwatch = Stopwatch.StartNew();

    IFileEnvironment fileEnvironment = new FileEnvironment();
    IFileIO fileIo = new FileIO();
    IAppConfig appConfig = new AppConfig(fileIo, fileEnvironment);
    IHttpCaller httpCaller = new HttpCaller();
    IZipFileHandler zipFileHandler = new ZipFileHandler();
    IChecksumValidator checksumValidator = new ChecksumValidator();
    // The downloader shares the same HttpCaller, FileIO and validator instances that the launcher
    // process receives.
    IFileDownloader fileDownloader = new FileDownloader(httpCaller, fileIo, checksumValidator, zipFileHandler);

    try
    {
      new LauncherProcessDebug(appConfig, checksumValidator, fileDownloader, fileEnvironment, fileIo, httpCaller)
        .RunProcess();
    }
    catch (Exception e)
    {
      Console.WriteLine(e.Message);
    }

    stopwatch.Stop();
    Console.WriteLine("Time:\t" + stopwatch.Elapsed.TotalSeconds);
  }
}
