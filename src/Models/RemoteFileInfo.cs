/*
 * Describes one remote file or directory entry and formats its original Size in 1024-based units
 * with French suffixes.
 */
using System;

namespace FileRelay.Client.Models
{
    public class RemoteFileInfo
    {
        public string Id { get; set; }
        public string FileName { get; set; }
        public long Size { get; set; }
        public long StoredSize { get; set; }
        public string Compression { get; set; }
        public string SenderUserName { get; set; }
        public string SenderMachineName { get; set; }
        public DateTime UploadedUtc { get; set; }
        public bool IsDirectory { get; set; }
        public int EntryCount { get; set; }

        public string DisplaySize
        {
            get
            {
                // For example, 1536 bytes gives "1.5 Ko", using the current culture's decimal
                // separator; from 1 Go upward, two decimals are shown.
                if (Size < 1024) return Size.ToString() + " o";
                if (Size < 1024 * 1024) return (Size / 1024.0).ToString("0.0") + " Ko";
                if (Size < 1024L * 1024L * 1024L) return (Size / 1024.0 / 1024.0).ToString("0.0") + " Mo";
                return (Size / 1024.0 / 1024.0 / 1024.0).ToString("0.00") + " Go";
            }
        }
    }
}
