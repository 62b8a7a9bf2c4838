/*
 * Per-file details from GetFileMetadata; Name lacks the extension, which Type keeps with its dot.
 */
using System;

namespace NativeClientBackend
{
    internal class FileMeta
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public long Size { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public DateTime Accessed { get; set; }
        public bool Hidden { get; set; }
    }
}
