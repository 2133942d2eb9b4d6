/*
 * Keeps up to ten project paths, most recent first, in a text file with one path per line. The
 * file is read once in the constructor and rewritten after every change.
 */
using System.IO;

namespace TNetManager
{
    /// <summary>
    /// 最近打开的工程文件列表，保存在用户的应用数据目录中
    /// </summary>
    public class RecentFilesManager
    {
        private const int MaxFiles = 10;
        private readonly string _listPath;
        private readonly List<string> _files;

        public RecentFilesManager()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TNetManager", "recent.txt"))
        {
        }

        public RecentFilesManager(string listPath)
        {
            _listPath = listPath;
            // Blank lines are dropped on load.
            _files = File.Exists(listPath) ? File.ReadAllLines(listPath).Where(l => l.Length > 0).ToList() : new List<string>();
        }

        /// <summary>
        /// Most recent first.
        /// </summary>
        public IReadOnlyList<string> RecentFiles => _files;

        public void AddFile(string filePath)
        {
            // The match ignores case, so reopening a listed file moves it to the front instead of
            // duplicating it.
            _files.RemoveAll(f => string.Equals(f, filePath, StringComparison.OrdinalIgnoreCase));
            _files.Insert(0, filePath);
            // Entries beyond the tenth are cut off.
            if (_files.Count > MaxFiles) _files.RemoveRange(MaxFiles, _files.Count - MaxFiles);
            Save();
        }

        /// <summary>
        /// Drops entries whose file no longer exists.
        /// </summary>
        public void CleanupInvalidFiles()
        {
            if (_files.RemoveAll(f => !File.Exists(f)) > 0) Save();
        }

        private void Save()
        {
            // The folder is created if it is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(_listPath));
            File.WriteAllLines(_listPath, _files);
        }
    }
}
