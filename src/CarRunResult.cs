namespace TELTATRO.CreateAReport.Data;

/// <summary>
/// What a report run produced: the filled-in report together with information about the run itself,
/// such as whether the rows came back short.
/// </summary>
public sealed class CarFilledReport
{
    /// <summary>The report's own filled-in content.</summary>
    public string ReportJson { get; set; } = "";
    public int RowCount { get; set; }
    public bool Truncated { get; set; }
    /// <summary>
    /// The cap the run used. When Truncated is true, more rows existed than this.
    /// </summary>
    public int RowLimit { get; set; }
    /// <summary>When the data was read, not when the run returned.</summary>
    public DateTime DataReadAtUtc { get; set; }
    /// <summary>Whether the report can be read again.</summary>
    public bool CanRefresh { get; set; }
    /// <summary>Present only on a report filled in for the conversation.</summary>
    public Guid? ConversationID { get; set; }
    public string? ToolUseID { get; set; }
    public int? SavedReportID { get; set; }
}

/// <summary>
/// The outcome of a report run: data on success, the part that went wrong on failure.
/// </summary>
public sealed class CarRunResult
{
    /// <summary>
    /// Set when the run succeeds.
    /// </summary>
    public CarFilledReport? Report { get; set; }
    public CarRunFailure Failure { get; set; }
    public string? FailureMessage { get; set; }
}

/// <summary>The model-facing sentences of a run failure: neutral, and saying nothing about the server's paths or settings.</summary>
public static class CarRunFailureMessages
{
    /// <summary>
    /// None maps to an empty sentence. Any other value without a case here throws, so every new
    /// CarRunFailure member needs a sentence.
    /// </summary>
    public static string For(CarRunFailure reason) => reason switch
    {
        CarRunFailure.None => "",
        CarRunFailure.QueryRefused => "The query behind this report is not one the report service will run.",
        CarRunFailure.TimedOut => "The data took too long to read.",
        CarRunFailure.ColumnsChanged => "The data no longer has the columns this report was built to show.",
        CarRunFailure.DatabaseUnavailable => "The database could not be reached.",
        CarRunFailure.QueryFailed => "The database could not run the query behind this report.",
        CarRunFailure.NotThere => "This report is not there any more.",
        _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, "No message for this failure reason."),
    };
}
