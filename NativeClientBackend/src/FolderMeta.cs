using System;

namespace NativeClientBackend
{
    /// <summary>
    /// Per-folder details; Name holds the folder's own name.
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
