/*
 * Unpacks a zip into a folder and overwrites existing files. Null paths and any extraction error
 * end the call quietly, so callers get no signal of failure.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;

namespace JoinInLauncher2.Common.Utilities;

[ExcludeFromCodeCoverage(Justification = "Cannot test library functions")]
public class ZipFileHandler : IZipFileHandler
{
    public void Extract(string zipFilePath, string extractionFolderPath)
    {
        if (zipFilePath == null || extractionFolderPath == null)
        {
            return;
        }
        try
        {
            ZipFile.ExtractToDirectory(zipFilePath, extractionFolderPath, true);
        }
        catch (Exception)
        {
            return;
        }
    }
}
