using System;
using System.Collections.Generic;

namespace dalsavik.Information;

/// <summary>
/// Figures of one environment on a node or share, as the central node keeps them.
/// </summary>
public class GTSyncInformation
{
    public long ChangedFiles { get; set; }

    public GTEnvironmentDetailInformation? EnvDetails { get; set; }

    public long ErrorCount { get; set; }

    public long FileCount { get; set; }

    public long Folders { get; set; }

    public string? GeniusToolsVersion { get; set; }

    public string? LastWriteFile { get; set; }

    public DateTime LastWriteTimeUtc { get; set; } = DateTime.MinValue;

    public List<string>? ToolkitApplications { get; set; }

    public long TotalSize { get; set; }
}
