/*
 * Point-in-time statistics for a monitored folder: file count and size, the newest and oldest
 * files with their timestamps, running totals and the last update time.
 */
using System;

namespace Brividor.Management.Shared.Models.Monitoring
{
    public class FolderStatistic
    {
        public int Id { get; set; }
        public int FolderId { get; set; }
        public int FileCount { get; set; }        
        public long Size { get; set; }     
        public string NewestFile { get; set; }
        public DateTimeOffset NewestFileTimestamp { get; set; }
        public string OldestFile { get; set; }
        public DateTimeOffset OldestFileTimestamp { get; set; }
        public long TotalSize { get; set; }
        public long TotalFiles { get; set; }
        public DateTimeOffset LastUpdate { get; set; }
    }
}
