namespace TELTATRO.CreateAReport.Data;

/// <summary>
/// Who is looking at a read request: their name, and whether they may manage the company's reports.
/// </summary>
public sealed record CarReportCaller(string UserName, bool ManagesCompanyReports);
