namespace TELTATRO.CreateAReport.Data;

/// <summary>
/// The rules in front of a saved report for a signed-in caller: what they may
/// see, and what they may remove.
/// </summary>
internal sealed class CarSavedReportGate
{
    private readonly ICarSavedReportStore store;

    public CarSavedReportGate(ICarSavedReportStore store)
    {
        this.store = store;
    }

    /// <summary>Every report this caller may see, mine and company-wide, newest first.</summary>
    public Task<List<CarSavedReport>> ListVisibleTo(CarReportCaller caller, CancellationToken ct)
    {
        return store.ListCandidatesFor(
            CarSavedReportOwner.Normalize(caller.UserName) ?? caller.UserName, ct);
    }

    /// <summary>
    /// The report, if this caller may see it: their own or a company-wide one.
    /// A report of someone else's that is not company-wide is the same
    /// "no such report" as a report that is not there.
    /// </summary>
    public async Task<CarSavedReport?> GetVisibleTo(int id, CarReportCaller caller, CancellationToken ct)
    {
        var report = await store.Get(id, ct);
        if (report is null)
        {
            return null;
        }

        // A hidden report returns null, the same as a missing one, so a caller cannot probe which
        // ids exist.
        return IsMine(report, caller) || report.IsCompanyWide ? report : null;
    }

    /// <summary>
    /// Your own saved report, or anyone's, if you are an admin. A delete that
    /// removes nothing is "no such report".
    /// </summary>
    public async Task<CarDeleteOutcome> Delete(int id, CarReportCaller caller, CancellationToken ct)
    {
        var report = await store.Get(id, ct);
        if (report is null)
        {
            return CarDeleteOutcome.NotThere;
        }

        // Refused is only given for a report that exists. If the row vanishes between Get and
        // Delete, zero rows are affected and the answer is NotThere.
        return !CarSavedReportAccess.MayDelete(report, caller)
            ? CarDeleteOutcome.Refused
            : await store.Delete(id, ct) == 1
                ? CarDeleteOutcome.Deleted
                : CarDeleteOutcome.NotThere;
    }

    private static bool IsMine(CarSavedReport report, CarReportCaller caller) =>
        CarSavedReportAccess.IsMine(report, caller);
}
