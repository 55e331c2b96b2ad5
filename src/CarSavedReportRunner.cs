/*
 * Turns a saved-report row into a filled report ready to show. With a stored query, Run first
 * parses the saved layout as a JSON object and then asks the query runner for at most rowLimit
 * rows. It checks that the layout's fields are still among the returned columns, writes the rows
 * into the layout's "rows" property and records the run date through the store. With a blank query
 * the saved JSON is returned as it is. Failures caused by the stored row itself (bad layout,
 * refused query, changed columns) are logged with the report ID; other query failures are returned
 * without a log entry from this class.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TELTATRO.Common.Logging;

namespace TELTATRO.CreateAReport.Data;

// Runs a saved report: with a stored query, the saved layout is filled with the
// freshly read rows; without one, the saved layout comes back unchanged.
internal sealed class CarSavedReportRunner
{
    private readonly ICarSavedReportStore savedReports;
    private readonly ICarQueryRunner queryRunner;
    /// <summary>
    /// The row cap passed to every query run. It is echoed in RowLimit of each result, so the
    /// caller can tell what Truncated was measured against.
    /// </summary>
    private readonly int rowLimit;
    private readonly IErrorLogger errorLogger;

    public CarSavedReportRunner(ICarSavedReportStore savedReports,
        ICarQueryRunner queryRunner, int rowLimit, IErrorLogger errorLogger)
    {
        this.savedReports = savedReports;
        this.queryRunner = queryRunner;
        this.rowLimit = rowLimit;
        this.errorLogger = errorLogger;
    }

    public async Task<CarRunResult> Run(CarSavedReport report, CancellationToken ct)
    {
        // Whitespace-only counts as no query, the same test the list summaries use for CanRefresh.
        if (string.IsNullOrWhiteSpace(report.QuerySql))
        {
            return SavedRows(report);
        }

        // The layout is parsed before the query runs, so a broken layout fails without touching
        // the database.
        var layout = ParseLayout(report.CARReportDataJson);
        if (layout is null)
        {
            return FailedAndLogged(report, CarRunFailure.QueryFailed,
                "its saved layout is not valid JSON");
        }

        var result = await queryRunner.Run(report.QuerySql, rowLimit, ct);
        // A refusal is singled out because it points at the stored row; timeouts and database
        // errors are passed back below unlogged.
        if (result.Failure == CarRunFailure.QueryRefused)
        {
            return FailedAndLogged(report, result.Failure,
                "its stored query was refused by the query guard");
        }

        if (result.Failure != CarRunFailure.None)
        {
            return Failed(result.Failure);
        }

        // Any non-empty result from MissingFields fails the run before rows are written or the run
        // date is stored.
        if (CarReportLayout.MissingFields(layout, result.Columns).Count > 0)
        {
            return FailedAndLogged(report, CarRunFailure.ColumnsChanged,
                "the data no longer has the columns its layout names");
        }

        // Replaces whatever rows the saved layout held with the fresh ones; every other layout
        // property stays as saved.
        layout["rows"] = JsonSerializer.SerializeToNode(result.Rows);
        // A result with DataReadAtUtc left at default falls back to now, so the stored LastRunDate
        // and the reported read time are always the same value.
        var readAt = result.DataReadAtUtc == default ? DateTime.UtcNow : result.DataReadAtUtc;
        await savedReports.SetLastRunDate(report.ID, readAt, ct);

        return new CarRunResult
        {
            Report = new CarFilledReport
            {
                ReportJson = layout.ToJsonString(),
                RowCount = result.Rows.Count,
                Truncated = result.Truncated,
                RowLimit = rowLimit,
                DataReadAtUtc = readAt,
                CanRefresh = true,
                SavedReportID = report.ID,
            },
        };
    }

    // A report without a stored query comes back unchanged and keeps whatever
    // rows were saved in it.
    private CarRunResult SavedRows(CarSavedReport report)
    {
        var rowCount = 0;
        // A layout that does not parse, has no "rows", or has a non-array "rows" gives a count of
        // 0.
        if (ParseLayout(report.CARReportDataJson)?["rows"] is JsonArray savedRows)
        {
            rowCount = savedRows.Count;
        }

        return new CarRunResult
        {
            Report = new CarFilledReport
            {
                ReportJson = report.CARReportDataJson,
                RowCount = rowCount,
                Truncated = false,
                RowLimit = rowLimit,
                DataReadAtUtc = report.CreatedDate,
                CanRefresh = false,
                SavedReportID = report.ID,
            },
        };
    }

    private static JsonObject? ParseLayout(string json)
    {
        try
        {
            // Valid JSON that is not an object, such as an array, also yields null through the as
            // cast.
            return JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // The stored row is the reason these failures happen, so they are logged.
    private CarRunResult FailedAndLogged(CarSavedReport report, CarRunFailure failure, string reason)
    {
        errorLogger.AddToErrorLog(
            $"Create-A-Report saved report {report.ID} could not be run ({failure}): {reason}.",
            "Check the saved report's row in CAR_SavedReport; a refused stored query means the row was changed by something other than the application.",
            Guid.NewGuid().ToString("N"));
        return Failed(failure);
    }

    private static CarRunResult Failed(CarRunFailure failure) => new()
    {
        Failure = failure,
        FailureMessage = CarRunFailureMessages.For(failure),
    };
}
