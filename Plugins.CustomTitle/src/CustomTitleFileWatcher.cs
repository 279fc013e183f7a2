using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Raises Changed when the watched file is created, changed, deleted or renamed, or when its
    /// folder is renamed.
    /// </summary>
    public class CustomTitleFileWatcher
    {
        private readonly object lockObj = new();
        private FileSystemWatcher watcher;
        private FileSystemWatcher parentWatcher;
        private readonly string path;
        private readonly string fileName;
        private readonly string dirPath;
        private readonly string parentDirPath;

        /// <summary>
        /// Starts with an empty handler so Changed can be raised without a null check.
        /// </summary>
        public event EventHandler Changed = delegate { };

        public CustomTitleFileWatcher(string path)
        {
            this.path = path;
            fileName = Path.GetFileName(path);
            dirPath = Path.GetDirectoryName(path);
            parentDirPath = Path.GetDirectoryName(dirPath);
        }

        public void Start()
        {
            lock (lockObj)
            {
                try
                {
                    // Disposes any earlier watchers first, so calling Start twice never leaves
                    // duplicate handlers raising Changed.
                    Stop();
                    // Watches from the parent folder with subdirectories included, so events keep
                    // arriving even if the file's own folder is renamed or recreated.
                    watcher = new FileSystemWatcher(parentDirPath, fileName);
                    watcher.Changed += Watcher_Created;
                    watcher.Created += Watcher_Created;
                    watcher.Deleted += Watcher_Created;
                    watcher.Renamed += Watcher_Created;
                    watcher.IncludeSubdirectories = true;
                    watcher.EnableRaisingEvents = true;
                    // Needed because a folder rename is not reported by the file-name-filtered
                    // watcher.
                    parentWatcher = new FileSystemWatcher(parentDirPath);
                    parentWatcher.Renamed += ParentWatcher_Renamed;
                    parentWatcher.IncludeSubdirectories = true;
                    parentWatcher.EnableRaisingEvents = true;
                }
                catch (Exception ex)
                {
                    // A failure is logged and swallowed, leaving the watchers partly or fully
                    // unset; Start can be called again.
                    ApplicationLog.WriteError(ex);
                }
            }
        }

        public void Stop()
        {
            lock (lockObj)
            {
                if (watcher != null)
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Changed -= Watcher_Created;
                    watcher.Created -= Watcher_Created;
                    watcher.Deleted -= Watcher_Created;
                    watcher.Renamed -= Watcher_Created;
                    watcher.Dispose();
                    watcher = null;
                }
                if (parentWatcher != null)
                {
                    parentWatcher.EnableRaisingEvents = false;
                    parentWatcher.Renamed -= ParentWatcher_Renamed;
                    parentWatcher.Dispose();
                    parentWatcher = null;
                }
            }
        }

        private void Watcher_Created(object sender, FileSystemEventArgs e)
        {
            lock (lockObj)
            {
                // Subdirectories share the filter, so only the exact path counts; the null check
                // drops events arriving after Stop.
                if (watcher != null && string.Compare(e.FullPath, path, StringComparison.Ordinal) == 0)
                    RaiseChanged();
            }
        }

        private void ParentWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            // Fires when the folder is renamed away or back while holding the file, or when the
            // file itself is renamed away.
            if (string.Compare(e.OldFullPath, dirPath, StringComparison.Ordinal) == 0 &&
                            File.Exists(Path.Combine(e.FullPath, fileName)) ||
                (string.Compare(e.FullPath, dirPath, StringComparison.Ordinal) == 0 &&
                            File.Exists(Path.Combine(e.FullPath, fileName))) ||
                (string.Compare(e.OldFullPath, path, StringComparison.Ordinal) == 0))
                RaiseChanged();
        }

        private void RaiseChanged()
        {
            Changed(this, EventArgs.Empty);
        }
    }
}
