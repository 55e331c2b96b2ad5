namespace TELTATRO.CreateAReport.Data;

/// <summary>
/// Which reports a caller may see and remove: their own, plus the whole-company reports.
/// </summary>
/// <remarks>
/// Visibility decides what a listing returns and whether an item comes back at all. Deletion has
/// its own rule: a caller may remove their own reports, and an admin any report.
/// </remarks>
public static partial class CarSavedReportAccess
{
    /// <summary>
    /// The pre-filter a lookup over candidate reports is read with, for a caller: by their own name,
    /// case-insensitively, or a whole-company report: the rule <see cref="IsVisibleTo"/> states for one
    /// report.
    /// </summary>
    internal const string CandidatesSql = "(LOWER(UserName) = LOWER(@userName) OR IsCompanyWide = 1)";

    /// <summary>
    /// A whole-company report is visible to every caller, even one with a blank name. An own report
    /// needs non-empty names on both sides, compared ignoring case, so a report saved under "ABC"
    /// shows for caller "abc".
    /// </summary>
    public static bool IsVisibleTo(CarSavedReport report, CarReportCaller caller)
        => report.IsCompanyWide || IsMine(report, caller);
}
