/*
 * Looks up two folders on first use and caches them: the application's base directory and the
 * machine-wide common application data folder, which LauncherProcess uses as the root for every
 * tracked file.
 */
using System.Diagnostics.CodeAnalysis;

namespace JoinInLauncher2.Common.Utilities;

[ExcludeFromCodeCoverage]
public class FileEnvironment : IFileEnvironment
{
  /// <summary>
  /// Null means the folder has not been looked up yet; the first getter call fills it.
  /// </summary>
  private string? executableFolder;
  private string? programDataFolder;

  public string ExecutableFolder
  {
    get
    {
      if (executableFolder != null)
      {
        return executableFolder;
      }

      executableFolder = AppDomain.CurrentDomain.BaseDirectory;
      return executableFolder;
    }
  }

  public string ProgramDataFolder
  {
    get
    {
      if (programDataFolder != null)
      {
        return programDataFolder;
      }

      programDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
      return programDataFolder;
    }
  }
}
