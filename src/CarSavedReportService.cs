/*
 * Serves listing, running and deleting saved reports for the signed-in caller. Every public method
 * goes through AsCaller, which resolves the caller, lower-cases the user name, and passes the
 * caller on to the gate or the runner. Each method supplies its own answers for nobody signed in
 * and for failure. Any exception raised while resolving the caller or doing the work is logged and
 * turned into the unavailable answer, unless it is a cancellation of the caller's own token.
 */
using TELTATRO.Common.Logging;

namespace TELTATRO.CreateAReport.Data;

public interface ICarSavedReports
{
    Task<CarListResult> List(CancellationToken ct);
    Task<CarRunResult> Run(int id, CancellationToken ct);
    Task<CarDeleteOutcome> Delete(int id, CancellationToken ct);
}

// Resolves the signed-in caller for every call; nobody signed in gets an empty
// list or "not there", and any failure is logged and reported as unavailable.
internal sealed class CarSavedReportService : ICarSavedReports
{
    private readonly CarSavedReportGate gate;
    private readonly CarSavedReportRunner runner;
    private readonly ICarReportCallerSource callers;
    private readonly IErrorLogger errorLogger;

    public CarSavedReportService(CarSavedReportGate gate, CarSavedReportRunner runner,
        ICarReportCallerSource callers, IErrorLogger errorLogger)
    {
        this.gate = gate;
        this.runner = runner;
        this.callers = callers;
        this.errorLogger = errorLogger;
    }

    public Task<CarListResult> List(CancellationToken ct) =>
        AsCaller(nameof(List), async caller =>
        {
            // The gate decides what this caller may see; the caller it receives already carries
            // the lower-cased name.
            var reports = await gate.ListVisibleTo(caller, ct);
            return new CarListResult
            {
                Reports = reports
                    .Select(report => CarSavedReportSummaries.ToSummary(report, caller))
                    .ToList(),
            };
        },
           nobodySignedIn: () => new CarListResult(),
           unavailable: () => new CarListResult { DatabaseUnavailable = true }, ct);

    public Task<CarRunResult> Run(int id, CancellationToken ct) =>
        AsCaller(nameof(Run), async caller =>
        {
            var report = await gate.GetVisibleTo(id, caller, ct);
            // One answer for missing and not ours.
            return report is null ? Failed(CarRunFailure.NotThere) : await runner.Run(report, ct);
        },
           nobodySignedIn: () => Failed(CarRunFailure.NotThere),
           unavailable: () => Failed(CarRunFailure.DatabaseUnavailable), ct);

    public Task<CarDeleteOutcome> Delete(int id, CancellationToken ct) =>
        AsCaller(nameof(Delete), caller => gate.Delete(id, caller, ct),
                 nobodySignedIn: () => CarDeleteOutcome.NotThere,
                 unavailable: () => CarDeleteOutcome.DatabaseUnavailable, ct);

    private async Task<T> AsCaller<T>(string call, Func<CarReportCaller, Task<T>> work,
        Func<T> nobodySignedIn,
        Func<T> unavailable, CancellationToken ct)
    {
        // This check sits outside the try, so a token that is already cancelled throws to the
        // caller without being logged.
        ct.ThrowIfCancellationRequested();
        try
        {
            var caller = await callers.Current();
            // An empty or null name normalises to null, so a caller with no usable name takes the
            // same path as no caller at all.
            var owner = CarSavedReportOwner.Normalize(caller?.UserName);
            if (caller is null || owner is null)
            {
                // No caller, or one without a usable name: treated as nobody signed in.
                errorLogger.AddToErrorLog(
                    $"Create-A-Report saved reports: {call} was asked with nobody signed in.",
                    "Check that the page is behind the sign-in and that the caller source reads the signed-in user.",
                    Guid.NewGuid().ToString("N"));
                return nobodySignedIn();
            }

            // The record copy carries the normalised name downstream; for example, "Alice" reaches
            // the gate as "alice".
            return await work(caller with { UserName = owner });
        }
        catch (Exception ex) when (!(ex is OperationCanceledException && ct.IsCancellationRequested))
        {
            // A cancellation that did not come from ct, such as a timeout raised further down,
            // still lands here and is answered as unavailable.
            errorLogger.AddToErrorLog(ex,
                $"Create-A-Report saved reports: {call} failed.",
                "Check the CreateAReportWrite connection and that the database can be reached, and that the caller source can read the signed-in user.",
                Guid.NewGuid().ToString("N"));
            return unavailable();
        }
    }

    /// <summary>
    /// Also used by CarSavedReportsUnavailable, so both services word a failure the same way.
    /// </summary>
    internal static CarRunResult Failed(CarRunFailure failure) => new()
    {
        Failure = failure,
        FailureMessage = CarRunFailureMessages.For(failure),
    };
}

/// <summary>What List shows, without the layout that came with it.</summary>
public static class CarSavedReportSummaries
{
    /// <summary>
    /// CanRefresh uses the runner's blank-query test. SavedByName falls back to UserName and then
    /// to an empty string.
    /// </summary>
    public static CarSavedReportSummary ToSummary(CarSavedReport report, CarReportCaller caller) =>
        new()
        {
            ID = report.ID,
            Name = report.Name,
            CreatedDate = report.CreatedDate,
            LastRunDate = report.LastRunDate,
            CanRefresh = !string.IsNullOrWhiteSpace(report.QuerySql),
            IsCompanyWide = report.IsCompanyWide,
            SavedByName = string.IsNullOrWhiteSpace(report.SavedByName)
                ? report.UserName ?? "" : report.SavedByName,
            IsMine = CarSavedReportAccess.IsMine(report, caller),
            CanDelete = CarSavedReportAccess.MayDelete(report, caller),
        };
}
