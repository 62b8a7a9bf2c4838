using System;

namespace NativeClientBackend
{
    /// <summary>
    /// Per-folder details; Name holds the parent directory path, not the folder name.
    /// </summary>
    internal class FolderMeta
    {
        public string Name { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public DateTime Accessed { get; set; }
        public bool Hidden { get; set; }
    }
}
