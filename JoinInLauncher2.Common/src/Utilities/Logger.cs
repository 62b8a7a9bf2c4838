/*
 * Appends comma-joined lines to log.txt in the executable's folder. Lines whose write failed are
 * kept in memory and written first on the next successful call.
 */
using JoinInLauncher2.Common.Resources;
using System.Diagnostics.CodeAnalysis;

namespace JoinInLauncher2.Common.Utilities;

[ExcludeFromCodeCoverage(Justification = "Has external dependencies, no long term value")]
public class Logger : ILogger
{
    readonly string logPath;
    readonly Queue<string> backLog = new();
    public Logger()
    {
        string executableFolder = AppDomain.CurrentDomain.BaseDirectory;
        logPath = Path.Combine(executableFolder, "log.txt");
    }

    public void Log(params string?[] args)
    {
        // For example, ("id", "ok", null) gives "id,ok,".
        string csvLine = args.Aggregate((first, second) => $"{first},{second}");
        try
        {
            using StreamWriter writer = File.AppendText(logPath);
            while (backLog.Count > 0)
            {
                string log = backLog.Dequeue();
                writer.WriteLine(log);
            }
            writer.WriteLine(csvLine);
        }
        catch (Exception)
        {
            // The backlog exists only in memory and is lost when the process ends.
            backLog.Enqueue(csvLine);
        }
    }
}
