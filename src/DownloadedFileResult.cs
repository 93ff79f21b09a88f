/*
 * Holds the outcome of one download: the saved name and path, the size as text, the status and the
 * local time it finished.
 */
using System;

namespace OpenApplicationUpdater
{
    internal class DownloadedFileResult
    {
        internal enum Status
        {
            Completed,
            failed
        }
        internal string FileName { get; set; }
        internal DateTime Now { get; set; }
        internal Status DownloadStatus { get; set; }
        internal string FileSize { get; set; }
        internal string FullPath { get; set; }

    }
}
