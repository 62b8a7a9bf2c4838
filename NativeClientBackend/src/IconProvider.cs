using System;
using System.Drawing;
using System.IO;

namespace NativeClientBackend
{
    internal static class IconProvider
    {
        /// <summary>
        /// The icon associated with the extension, read from an empty temporary file of that type;
        /// Mono's System.Drawing gives one generic icon for every file.
        /// </summary>
        public static Icon GetIconForExtension(string extension)
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
            File.WriteAllBytes(file, new byte[0]);
            try
            {
                return Icon.ExtractAssociatedIcon(file);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
