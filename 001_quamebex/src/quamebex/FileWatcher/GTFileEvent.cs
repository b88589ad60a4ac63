using System.IO;

namespace quamebex.FileWatcher
{
    /// <summary>
    /// This class is wrapping the data of a file system event, 
    /// thus we don't need also wrap the type
    /// </summary>
    public class GTFileEvent
    {
        public WatcherChangeTypes ChangeType { get; }
        public string FullPath { get; }
        public string Name { get; }
        public string OldFullPath { get; }
        public string OldName { get; }

        /// <summary>
        /// Constructor for all file system events, renames also keep the old names
        /// </summary>
        /// <param name="fileEvent">The event</param>
        public GTFileEvent(FileSystemEventArgs fileEvent)
        {
            // Only renames carry old names; for other events OldName and OldFullPath stay null.
            if (fileEvent is RenamedEventArgs e)
            {
                OldName = e.OldName;
                OldFullPath = e.OldFullPath;
            }

            Name = fileEvent.Name;
            FullPath = fileEvent.FullPath;
            ChangeType = fileEvent.ChangeType;
        }

    }
}
