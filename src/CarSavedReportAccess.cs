namespace TELTATRO.CreateAReport.Data;

/// <summary>
/// Which reports a caller may see and remove: their own, plus the whole-company reports.
/// </summary>
/// <remarks>
/// Visibility decides what a listing returns and whether an item comes back at all. Deletion is
/// narrower than visibility: a whole-company report may only be removed by a caller who manages
/// company reports.
/// </remarks>
public static class CarSavedReportAccess
{
    /// <summary>
    /// The pre-filter a lookup over candidate reports is read with, for a caller: by their own name,
    /// case-insensitively, or a whole-company report. <see cref="IsVisibleTo"/> remains the authority
    /// and reads every candidate again.
    /// </summary>
    internal const string CandidatesSql = "(LOWER(UserName) = LOWER(@userName) OR IsCompanyWide = 1)";

    /// <summary>True when the report was saved for this caller.</summary>
    public static bool IsMine(CarSavedReport report, CarReportCaller caller)
        => !string.IsNullOrWhiteSpace(report.UserName)
           && !string.IsNullOrWhiteSpace(caller.UserName)
           && string.Equals(report.UserName, caller.UserName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A whole-company report is visible to every caller, even one with a blank name. An own report
    /// needs non-blank names on both sides, compared ignoring case, so a report saved under "ABC"
    /// shows for caller "abc".
    /// </summary>
    public static bool IsVisibleTo(CarSavedReport report, CarReportCaller caller)
        => report.IsCompanyWide || IsMine(report, caller);

    /// <summary>
    /// True when this caller may remove the report: their own, or a whole-company report while they
    /// manage company reports.
    /// </summary>
    public static bool MayDelete(CarSavedReport report, CarReportCaller caller)
        => IsMine(report, caller) || (report.IsCompanyWide && caller.ManagesCompanyReports);
}
