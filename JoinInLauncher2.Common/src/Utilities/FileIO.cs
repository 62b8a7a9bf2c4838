/*
 * Filesystem access that is lenient by design: a missing file reads as an empty stream, a missing
 * folder reads as an empty list, writes create parent folders, and deletes ignore errors.
 */
using System.Diagnostics.CodeAnalysis;

namespace JoinInLauncher2.Common.Utilities;

[ExcludeFromCodeCoverage]
public class FileIO : IFileIO
{
  public Stream Read(string filePath)
  {
    if (!File.Exists(filePath))
    {
      return new MemoryStream();
    }

    return File.OpenRead(filePath);
  }

  /// <summary>
  /// Opens a stream for every file under the folder, recursively, and returns them with their full
  /// paths; the caller owns and must dispose every stream.
  /// </summary>
  public IEnumerable<(string, Stream)> ReadFolder(string folderPath)
  {
    if (!Directory.Exists(folderPath))
    {
      return new List<(string, Stream)>();
    }

    var result = new List<(string filePath, Stream fileStream)>();

    // Try/Catch to ensure all streams are closed (Relying on user to know which ones to close)
    try
    {
      foreach (var file in Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories))
      {
        result.Add((file, Read(file)));
      }
    }
    catch (Exception)
    {
      foreach (var (_, stream) in result)
      {
        stream.Dispose();
      }

      throw;
    }

    return result;
  }

  private static void CreateFolderIfNotExists(string filePath)
  {
    var directory = Path.GetDirectoryName(filePath);
    if (directory == null)
    {
      return;
    }

    Directory.CreateDirectory(directory);
  }

  /// <summary>
  /// Reads the whole content into memory before writing. A seekable stream is read in a single Read
  /// call into a buffer sized to Length, starting from its current position; any other stream is
  /// read byte by byte.
  /// </summary>
  public void Write(string filePath, Stream contents)
  {
    CreateFolderIfNotExists(filePath);

    using var fileStream = File.Create(filePath);
    byte[] buffer;

    if (contents.CanSeek)
    {
      buffer = new byte[contents.Length];
      _ = contents.Read(buffer);
    }
    else
    {
      var bufferList = new List<byte>();

      var value = contents.ReadByte();
      while (value != -1)
      {
        bufferList.Add((byte)value);
        value = contents.ReadByte();
      }

      buffer = bufferList.ToArray();
    }

    fileStream.Write(buffer);
  }

  /// <summary>
  /// The parent folder is created synchronously, and the returned task is already started; it
  /// deletes any existing file, then copies the content byte by byte.
  /// </summary>
  public Task<bool> WriteAsync(string filePath, Stream contents)
  {
    CreateFolderIfNotExists(filePath);

    var writeTask = new Task<bool>(() =>
    {
      Delete(filePath);
      using var fileStream = File.OpenWrite(filePath);

      var value = contents.ReadByte();
      while (value != -1)
      {
        fileStream.WriteByte((byte)value);
        value = contents.ReadByte();
      }

      return true;
    });

    writeTask.Start();

    return writeTask;
  }

  /// <summary>
  /// Removes a file, or a directory only when it has no files directly inside it.
  /// </summary>
  public void Delete(string filePath)
  {
    try
    {
      if (File.Exists(filePath))
      {
        File.Delete(filePath);
      }
      else if (Directory.Exists(filePath) && Directory.GetFiles(filePath).Length == 0)
      {
        Directory.Delete(filePath);
      }
    }
    catch (Exception)
    {
      // Do nothing because if module is in use, you can't delete it
    }
  }

  public void DeleteFolder(string folderPath)
  {
    try
    {
      if (Directory.Exists(folderPath))
      {
        Directory.Delete(folderPath, true);
      }
    }
    catch (Exception)
    {
      // Do nothing because if module is in use, you can't delete it
    }
  }

  /// <summary>
  /// True when the path names either a file or a directory.
  /// </summary>
  public bool Exists(string path)
  {
    if (File.Exists(path))
    {
      return true;
    }

    if (Directory.Exists(path))
    {
      return true;
    }

    return false;
  }
}
