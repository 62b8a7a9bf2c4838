/*
 * Keeps one current folder with cached lists of its files and subfolders, plus back and forward
 * history, and turns entries into PNG preview files in a cache folder. Navigation reloads both
 * lists for the target. File lists go through the active filter pattern and, like folder lists,
 * skip hidden entries. The name "ROOT" stands for a top level whose only entries are the
 * computer's drives. Previews are written once per cache name and reused while the file exists: a
 * hash of the full path for images, videos and folders, one shared icon per extension for other
 * files. The finalizer deletes the cached files.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace NativeClientBackend
{
    using FileNode = Dictionary<string, FileMeta>;
    using FolderNode = Dictionary<string, FolderMeta>;

    internal class FileExplorer
    {
        /// <summary>
        /// Compared by exact string and never passed through GetFullPath; listing it gives no files
        /// or folders, and GetCurrentDirFolders returns the drive names instead.
        /// </summary>
        private const string RootDirectory = "ROOT";
        /// <summary>
        /// While false, entries whose attributes include Hidden are left out of both lists.
        /// </summary>
        private bool ShowHiddenFiles;
        /// <summary>
        /// Names returned by the thumbnail methods are relative to this folder.
        /// </summary>
        private readonly string ThumbnailPath;

        private string _CurrentDir;
        /// <summary>
        /// A ChangeDir to a different folder pushes the old one here and clears NextDirs; GoBackDir
        /// and GoForwardDir move folders between the two stacks.
        /// </summary>
        private Stack<string> PreviousDirs;
        private Stack<string> NextDirs;
        private string _LastError;
        /// <summary>
        /// Matched as whole entries of the comma-separated list; the Length check rules out the
        /// empty extension.
        /// </summary>
        private const string ImageFormats = ".png,.jpg,.jpeg,.gif,.tif,.tiff,.ico,.bmp,.jfif,.JPG,.PNG";
        /// <summary>
        /// Both lists are keyed by the entry's name and are rebuilt only by navigation or, for
        /// files, by setting FileTypeIndex, so later changes on disk are not seen until then.
        /// </summary>
        private FileNode CurrentDirFiles;
        private FolderNode CurrentDirFolders;
        /// <summary>
        /// Keyed by DriveInfo.Name, a root path such as "C:\"; filled once, in the constructor.
        /// </summary>
        private Dictionary<string, DriveInfo> Drives;
        private List<FilterSpec> Filters;
        private const string VideoFormats = ".mp4,.avi,.wmv,.mkv";
        
        /// <summary>
        /// Case-sensitive test: ".Jpg" is not an image, while ".JPG" and ".PNG" are
        /// listed separately for that reason.
        /// </summary>
        private bool IsImageType(string extension) => ImageFormats.Split(',').Contains(extension) &&  extension.Length > 0;
        /// <summary>
        /// Case-sensitive as well: ".MP4" is not a video.
        /// </summary>
        private bool IsVideoType(string extension) => VideoFormats.Split(',').Contains(extension) &&  extension.Length > 0;
        /// <summary>
        /// History and filters start empty, so the first file listing uses the "*" pattern.
        /// </summary>
        public FileExplorer(string path, string thumbnailPath)
        {
            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException("The directory '" + path + "' does not exist!");
            }

            PreviousDirs = new Stack<string>();
            NextDirs = new Stack<string>();
            Filters = new List<FilterSpec>();

            ThumbnailPath = thumbnailPath;
            _CurrentDir = Path.GetFullPath(path);
            
            CurrentDirFiles = GetDirFiles(_CurrentDir);
            CurrentDirFolders = GetDirFolders(_CurrentDir);
            UpdateComputerDrives();
            _LastError = "";
    }

        /// <summary>
        /// Saving a preview into a missing folder fails, so this must run before thumbnails are
        /// requested.
        /// </summary>
        public void CreateThumbnailDirectory()
        {
            if (!Directory.Exists(ThumbnailPath))
            {
                Directory.CreateDirectory(ThumbnailPath);
            }
        }
        /// <summary>
        /// Runs only when the garbage collector finalizes the object; it removes every file in the
        /// cache folder, made by this instance or not, and leaves the folder itself.
        /// </summary>
        ~FileExplorer()
        {
            if (Directory.Exists(ThumbnailPath))
            {
                foreach (var thumbnail in Directory.EnumerateFiles(ThumbnailPath))
                {
                    // A preview still in use stays; an exception here would end the process.
                    try
                    {
                        File.Delete(thumbnail);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }
        public string CurrentDir
        {
            get
            {
                return _CurrentDir;
            }
        }

        public string LastError
        {
            get
            {
                return _LastError;
            }
        }
        /// <summary>
        /// Setting reloads only the file list, using the filter at the new index; an index outside
        /// the filter list is turned into 0 by the next non-save listing.
        /// </summary>
        public int FileTypeIndex
        {
            get
            {
                return _FileTypeIndex;
            }
            set
            {
                _FileTypeIndex = value;
                CurrentDirFiles = GetDirFiles(_CurrentDir);
            }
        }
        /// <summary>
        /// Replaces the list without reloading, so the new patterns apply from the next listing.
        /// </summary>
        public void SetFilters(IEnumerable<FilterSpec> filterSpecs)
        {
            Filters.Clear();
            Filters.AddRange(filterSpecs);
        }
        public string GetAbsPath(string fileName)
        {
            return Path.Combine(_CurrentDir, fileName);
        }
        /// <summary>
        /// A name given twice yields one entry; any unknown name throws and the partial result is
        /// lost.
        /// </summary>
        public Dictionary<string, string> GetThumbnails(IEnumerable<string> fileNames)
        {
            Dictionary<string, string> thumbnails = new Dictionary<string, string>();
            foreach (var fileName in fileNames)
            {
                thumbnails[fileName] = GetThumbnail(fileName);
            }
            return thumbnails;
        }
        /// <summary>
        /// Checked in order: a listed file, a listed folder or drive name, then any existing
        /// directory taken as a full path. At ROOT, "C:\" matches Drives, and Path.Combine("ROOT",
        /// "C:\") returns "C:\" because the second part is rooted.
        /// </summary>
        private string GetThumbnail(string fileName)
        {
            if (CurrentDirFiles.ContainsKey(fileName))
            {
                return GetFileThumbnail(fileName);
            }
            else if (CurrentDirFolders.ContainsKey(fileName) || Drives.ContainsKey(fileName))
            {
                return GetFolderThumbnail(fileName);
            }
            else if (Directory.Exists(fileName))
            {
                return GetFolderThumbnail(fileName,true);
            }
            throw new FileNotFoundException("The file '" + fileName + "' does not exist in the current directory");

        }
        private string GetFileThumbnail(string fileName) 
        {
            

            // Type holds the extension with its dot, so "report.docx" shares "Icon_.docx.png" with
            // every .docx file, and a file without an extension maps to "Icon_.png".
            if (IsImageType(CurrentDirFiles[fileName].Type) || IsVideoType(CurrentDirFiles[fileName].Type))
            {
                return GetImageThumbnail(fileName);
            }
            else
            {
                var thumbnailFile = string.Format("Icon_{0}.png", CurrentDirFiles[fileName].Type);
                if (!File.Exists(Path.Combine(ThumbnailPath, thumbnailFile)))
                {
                    using (Icon icon = IconProvider.GetIconForExtension(CurrentDirFiles[fileName].Type))
                    using (Bitmap bitmap = icon.ToBitmap())
                    {
                        bitmap.Save(Path.Combine(ThumbnailPath, thumbnailFile), ImageFormat.Png);
                    }

                }
                return thumbnailFile;
            }
        }
        private string GetFolderThumbnail(string folderName, bool fullPath = false)
        {
            string sourcePath = fullPath ? folderName : Path.Combine(CurrentDir, folderName);
            // The MD5 hex of the full path, such as "C:\Users", gives a 32-character name, so the
            // same folder reuses its cached preview.
            var thumbnailFile = CreateMD5(sourcePath) + ".png";
            if (!File.Exists(Path.Combine(ThumbnailPath, thumbnailFile)))
            {
                using (Bitmap thumbnail = ThumbnailProvider.GetThumbnail(sourcePath, 256, 256, ThumbnailOptions.None))
                {
                    thumbnail.Save(Path.Combine(ThumbnailPath, thumbnailFile), ImageFormat.Png);
                }

            }
            return thumbnailFile;
        }
        private string GetImageThumbnail(string fileName)
        {
            string sourcePath = Path.Combine(CurrentDir, fileName);
            var thumbnailFile = CreateMD5(sourcePath) + ".png";
            if (!File.Exists(Path.Combine(ThumbnailPath, thumbnailFile)))
            {
                // Both kinds are rendered at 256 by 256; videos go through the video path.
                if (!IsVideoType(CurrentDirFiles[fileName].Type))
                {
                    using (Bitmap thumbnail = ThumbnailProvider.GetThumbnail(sourcePath, 256, 256, ThumbnailOptions.None))
                    {
                        thumbnail.Save(Path.Combine(ThumbnailPath, thumbnailFile), ImageFormat.Png);
                    }
                }
                else
                {
                    using (Bitmap thumbnail = ThumbnailProvider.GetVideoThumbnail(sourcePath,256,256,ThumbnailOptions.None))
                    {
                        thumbnail.Save(Path.Combine(ThumbnailPath,thumbnailFile),ImageFormat.Png);
                    }
                }

            }
            return thumbnailFile;
        }
        /// <summary>
        /// A copy, so callers cannot change the cached keys.
        /// </summary>
        public List<string> GetCurrentDirFiles()
        {
            return new List<string>(CurrentDirFiles.Keys);
        }
        public List<string> GetCurrentDirFolders()
        {
            if (_CurrentDir == RootDirectory)
            {
                return new List<string>(Drives.Keys);
            }
            return new List<string>(CurrentDirFolders.Keys);
        }
        /// <summary>
        /// Checks the disk directly, so files hidden or filtered out of the list still count.
        /// </summary>
        public bool FileExists(string name)
        {
            return File.Exists(Path.Combine(_CurrentDir, name));
        }
        /// <summary>
        /// On failure, returns false with a short message in LastError. The file list is loaded
        /// before history or the current folder change, so a missing or denied folder leaves them
        /// as they were. IOException, which enumerating a path that names a file raises, is
        /// reported as a file.
        /// </summary>
        public bool ChangeDir(string newPath)
        {
            try
            {
                newPath = ParsePath(newPath);
                FileNode files = GetDirFiles(newPath);
                // The comparison ignores case, so reopening "c:\data" while in "C:\Data" refreshes
                // the lists without a history entry.
                if (newPath.ToLower() != _CurrentDir.ToLower())
                {
                    PreviousDirs.Push(_CurrentDir);
                    NextDirs.Clear();
                }
                _CurrentDir = newPath;
                CurrentDirFiles = files;
                CurrentDirFolders = GetDirFolders(newPath);
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                _LastError = "Folder not found";
            }
            catch (UnauthorizedAccessException)
            {
                _LastError = "Access denied";
            }
            catch (IOException)
            {
                _LastError = "Path is file";
            }
            catch (ArgumentException)
            {
                _LastError = "Invalid path";
            }
            catch (NotSupportedException)
            {
                _LastError = "Invalid path";
            }
            return false;
        }
        /// <summary>
        /// A relative name is joined to the current folder only when it is a listed subfolder;
        /// "Docs" in "C:\Users" becomes "C:\Users\Docs". Any other relative string is resolved by
        /// GetFullPath against the process working directory.
        /// </summary>
        private string ParsePath(string path)
        {
            if (path != RootDirectory)
            {
                if (!Path.IsPathRooted(path) && CurrentDirFolders.ContainsKey(path))
                {
                    path = Path.Combine(_CurrentDir, path);
                }
                path = Path.GetFullPath(path);
            }
            return path;
        }
        public bool GoForwardDir()
        {
            // History moves reload the listing without catching errors; a folder that became
            // unreachable throws to the caller before the history or the current folder changes.
            if (NextDirs.Count > 0)
            {
                string newDir = NextDirs.Peek();
                FileNode files = GetDirFiles(newDir);
                FolderNode folders = GetDirFolders(newDir);
                NextDirs.Pop();
                PreviousDirs.Push(_CurrentDir);
                _CurrentDir = newDir;
                CurrentDirFiles = files;
                CurrentDirFolders = folders;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Same order of steps as GoForwardDir, with the two stacks swapped.
        /// </summary>
        public bool GoBackDir()
        {
            if (PreviousDirs.Count > 0)
            {
                string newDir = PreviousDirs.Peek();
                FileNode files = GetDirFiles(newDir);
                FolderNode folders = GetDirFolders(newDir);
                PreviousDirs.Pop();
                NextDirs.Push(_CurrentDir);
                _CurrentDir = newDir;
                CurrentDirFiles = files;
                CurrentDirFolders = folders;
                return true;
            }
            return false;
        }
        /// <summary>
        /// A drive root has no parent, so "C:\" moves up to "ROOT"; both moves go through ChangeDir
        /// and add history.
        /// </summary>
        public bool GoToParentDir()
        {
            if (_CurrentDir == RootDirectory)
            {
                return false;
            }
            if (Directory.GetParent(_CurrentDir) == null)
            {
                return ChangeDir(RootDirectory);
            }
            return ChangeDir(Directory.GetParent(_CurrentDir).FullName);
        }
        /// <summary>
        /// The name must match a member of Environment.SpecialFolder, such as "Desktop", with the
        /// same case; parse failures and ArgumentExceptions from GetFolderPath are both rethrown
        /// with this message.
        /// </summary>
        public static string GetSpecialFolderPath(string name)
        {
            try
            {
                return Environment.GetFolderPath((Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), name));
            }
            catch (ArgumentException)
            {
                throw new ArgumentException($"{name} is not a valid special folder name");
            }
        }
        private static string CreateMD5(string input)
        {
            // Use input string to calculate MD5 hash
            using (MD5 md5 = MD5.Create())
            {
                // UTF-8, so paths that differ only in non-ASCII characters get cache names of their
                // own.
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                // Convert the byte array to hexadecimal string
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // "X2" writes two uppercase hex digits per byte, so the 16-byte hash gives 32
                    // characters.
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }
        /// <summary>
        /// A save dialog always lists with the first filter; other dialogs use the selected one. A
        /// file matched by two patterns of one filter is kept once.
        /// </summary>
        private FileNode GetDirFiles(string path)
        {
            FileNode files = new FileNode();
            if (path != RootDirectory)
            {
                string searchPattern;
                if (FileExplorerHost.dialogType == "FILE_SAVE_DIALOG")
                {
                    searchPattern = GetActiveSaveFilter();
                }
                else
                {
                    searchPattern = GetActiveFilter();
                }
                foreach (var filePath in EnumerateFiles(path, searchPattern))
                {
                    string fileName = Path.GetFileName(filePath);
                    FileMeta metadata = GetFileMetadata(filePath);
                    if (ShowHiddenFiles || !metadata.Hidden)
                    {
                        if (!files.ContainsKey(fileName))
                        {
                            files.Add(fileName, metadata);
                        }
                    }
                }
            }
            return files;
        }

        /// <summary>
        /// Lazy: folder errors surface while GetDirFiles iterates. The filter text is split on ';',
        /// so "*.png;*.jpg" runs two searches, in that order.
        /// </summary>
        private static IEnumerable<string> EnumerateFiles(string path, string searchPattern)
        {
            var patterns = searchPattern.Split(';');
            foreach (var pattern in patterns)
            {
                foreach (var file in Directory.EnumerateFiles(path, pattern))
                {
                    yield return file;
                }
            }
        }

        /// <summary>
        /// Subfolders whose contents cannot be enumerated are left out.
        /// </summary>
        private FolderNode GetDirFolders(string path)
        {
            FolderNode folders = new FolderNode();
            if (path != RootDirectory)
            {
                foreach (var folderPath in Directory.EnumerateDirectories(path))
                {
                    if (IsFolderAccessible(Path.GetFullPath(folderPath)))
                    {
                        string folderName = Path.GetFileName(folderPath);
                        FolderMeta metadata = GetFolderMetadata(folderPath);
                        if (ShowHiddenFiles || !metadata.Hidden)
                        {
                            if (!folders.ContainsKey(folderName))
                            {
                                folders.Add(folderName, metadata);
                            }
                        }
                    }
                }
            }
            return folders;
        }
        /// <summary>
        /// Built once in the constructor; a repeated drive name keeps its first entry.
        /// </summary>
        private void UpdateComputerDrives()
        {
            Drives = new Dictionary<string, DriveInfo>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (!Drives.ContainsKey(drive.Name))
                {
                    Drives.Add(drive.Name, drive);
                }
            }
        }
        private static FileMeta GetFileMetadata(string path)
        {
            FileInfo info = new FileInfo(path);
            // Only the last extension is removed: "a.tar.gz" gives Name "a.tar" and Type ".gz",
            // while ".gitignore" gives an empty Name and Type ".gitignore".
            string fileName = info.Extension.Length > 0 ? info.Name.Remove(info.Name.Length - info.Extension.Length) : info.Name;
            return new FileMeta()
            {
                Name = fileName,
                Type = info.Extension,
                Size = info.Length,
                Created = info.CreationTime,
                Modified = info.LastWriteTime,
                Accessed = info.LastAccessTime,
                Hidden = info.Attributes.HasFlag(FileAttributes.Hidden)
            };
        }
        private static FolderMeta GetFolderMetadata(string path)
        {
            DirectoryInfo info = new DirectoryInfo(path);
            return new FolderMeta()
            {
                Name = info.Name,
                Created = info.CreationTime,
                Modified = info.LastWriteTime,
                Accessed = info.LastAccessTime,
                Hidden = info.Attributes.HasFlag(FileAttributes.Hidden)
            };
        }
        private bool IsFolderAccessible(string path)
        {
            try
            {
                // The enumerator is lazy, but creating it already checks access to the directory,
                // which is all this test needs; disposing it closes the directory handle it opened.
                Directory.EnumerateFiles(path).GetEnumerator().Dispose();
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// -1 until a listing with filters turns it into a valid index.
        /// </summary>
        private int _FileTypeIndex = -1;

        private string GetActiveFilter()
        {
            
            // An index outside the list, such as -1 before one is chosen or an index kept from a
            // longer list, selects the first filter.
            if (Filters.Count > 0 && (_FileTypeIndex < 0 || _FileTypeIndex >= Filters.Count))
            {
                _FileTypeIndex = 0;
            }
            if (Filters.Count > 0)
            {
                return Filters[_FileTypeIndex].Filter;
            }
            return "*";
        }
        /// <summary>
        /// FileTypeIndex is not used here; with no filters, every file matches.
        /// </summary>
        private string GetActiveSaveFilter()
        {
            if (Filters.Count > 0)
            {
                return Filters[0].Filter;
            }
            return "*";
        }
    }
}
