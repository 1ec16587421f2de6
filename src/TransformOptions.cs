using System;

/// <summary>
/// What ReportBuilder copies from each result. HTML takes everything.
/// </summary>
[Flags]
public enum TransformOptions
{
    IncludeSummary = 1,
    IncludeRepeats = 2,
    IncludePrimary = 4,
    IncludeSecondary = 8,
    IncludeLog = 16,
    IncludeHardwareInformation = 32,
    IncludeResultFileInformation = 64,
    HTML = IncludeSummary | IncludeRepeats | IncludePrimary | IncludeSecondary | IncludeLog | IncludeHardwareInformation | IncludeResultFileInformation
}
