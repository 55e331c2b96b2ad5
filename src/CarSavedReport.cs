namespace TELTATRO.CreateAReport.Data;

/// <summary>
/// A named report cached within the Create-A-Report service.
/// </summary>
public sealed class CarSavedReport
{
    /// <summary>Database-generated identifier (auto-increment).</summary>
    public int ID { get; set; }

    /// <summary>The account that saved this report.</summary>
    public string UserName { get; set; } = null!;

    /// <summary>User-entered report name.</summary>
    public string Name { get; set; } = "";

    /// <summary>Filled-in Report JSON cached from a previous run.</summary>
    public string CARReportDataJson { get; set; } = "";

    /// <summary>The query that filled this report in.</summary>
    public string? QuerySql { get; set; }

    /// <summary>True when the report is kept for whole company rather than the account that saved it.</summary>
    public bool IsCompanyWide { get; set; }

    /// <summary>The name the person saving the report went by then, for the listing to show.</summary>
    public string? SavedByName { get; set; }

    /// <summary>UTC timestamp when the report was saved.</summary>
    public DateTime CreatedDate { get; set; }

    /// <summary>UTC timestamp of the most recent run.</summary>
    public DateTime? LastRunDate { get; set; }
}
