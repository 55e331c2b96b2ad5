namespace TELTATRO.CreateAReport.Data;

/// <summary>
/// The reason a saved report could not be run, as the caller of the service
/// sees it. Worded for the user by CarRunFailureMessages.
/// </summary>
public enum CarRunFailure
{
    /// <summary>
    /// Being the default value, None means an unset Failure reads as success.
    /// </summary>
    None,
    QueryRefused,
    TimedOut,
    /// <summary>
    /// The layout names fields the fresh query no longer returns.
    /// </summary>
    ColumnsChanged,
    DatabaseUnavailable,
    QueryFailed,

    // The id is not a saved report at all, or it is one this caller may not see. One
    // answer for both.
    NotThere,
}

/// <summary>What Delete did with the request, before the API layer words an answer.</summary>
public enum CarDeleteOutcome
{
    Deleted,
    /// <summary>
    /// The report exists, but the caller neither owns it nor is an admin.
    /// </summary>
    Refused,
    NotThere,
    DatabaseUnavailable,
}

// The service the API resolves when the client registered no connection strings.
// It reports rather than guessing, and saves nothing.
internal sealed class CarSavedReportsUnavailable : ICarSavedReports
{
    public Task<CarListResult> List(CancellationToken ct) =>
        Task.FromResult(new CarListResult { DatabaseUnavailable = true });

    public Task<CarRunResult> Run(int id, CancellationToken ct) =>
        Task.FromResult(CarSavedReportService.Failed(CarRunFailure.DatabaseUnavailable));

    public Task<CarDeleteOutcome> Delete(int id, CancellationToken ct) =>
        Task.FromResult(CarDeleteOutcome.DatabaseUnavailable);
}
