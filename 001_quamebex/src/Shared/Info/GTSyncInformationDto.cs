/*
 * Counters and sizes for one sync; strings start empty rather than null, and the last write time
 * starts at DateTime.MinValue.
 */
namespace Shared.Info;

public class GTSyncInformationDto
{
    public long ChangedFiles { get; set; }
    public long ErrorCount { get; set; }
    public long FileCount { get; set; }
    public long Folders { get; set; }
    public string GeniusToolsVersion { get; set; } = string.Empty;
    public string LastWriteFile { get; set; } = string.Empty;
    public DateTime LastWriteTimeUtc { get; set; } = DateTime.MinValue;
    public long TotalSize { get; set; }
}
