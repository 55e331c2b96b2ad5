namespace TELTATRO.CreateAReport.Data;

/// <summary>One saved report as a listing shows it: what was asked, when, and what may happen next to it.</summary>
public sealed class CarSavedReportSummary
{
    public int ID { get; set; }
    public string Name { get; set; } = "";
    /// <summary>The display name of the person who saved the report, or empty where nothing was recorded then.</summary>
    public string SavedByName { get; set; } = "";
    public DateTime CreatedDate { get; set; }
    public DateTime? LastRunDate { get; set; }
    public bool CanRefresh { get; set; }
    /// <summary>
    /// True when the report is kept for the whole company, in which case every caller sees it.
    /// </summary>
    public bool IsCompanyWide { get; set; }
    /// <summary>True where the caller is who saved the report.</summary>
    public bool IsMine { get; set; }
    public bool CanDelete { get; set; }
}

/// <summary>What a caller may see and what asking for the list produced.</summary>
public sealed class CarListResult
{
    /// <summary>
    /// An empty list with DatabaseUnavailable false means nothing is visible. With
    /// DatabaseUnavailable true, it means the reports could not be read.
    /// </summary>
    public List<CarSavedReportSummary> Reports { get; set; } = new();
    /// <summary>True when the saved reports could not be looked at at all.</summary>
    public bool DatabaseUnavailable { get; set; }
}
