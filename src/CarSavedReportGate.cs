namespace TELTATRO.CreateAReport.Data;

/// <summary>
/// Lists, shows and removes saved reports on behalf of a caller, gating each one through the single
/// visibility rule, so a report the caller may not see reads as not there.
/// </summary>
public sealed class CarSavedReportGate
{
    private readonly ICarSavedReportStore _store;

    public CarSavedReportGate(ICarSavedReportStore store) => _store = store;

    /// <summary>
    /// The store's pre-filter is coarse. Every returned row is checked again here before it is
    /// listed.
    /// </summary>
    public async Task<List<CarSavedReport>> ListVisibleTo(CarReportCaller caller, CancellationToken ct)
        => (await _store.ListCandidatesFor(caller.UserName, ct)).Where(report => CarSavedReportAccess.IsVisibleTo(report, caller)).ToList();

    public async Task<CarSavedReport?> GetVisibleTo(int id, CarReportCaller caller, CancellationToken ct)
    {
        var report = await _store.Get(id, ct);
        return report != null && CarSavedReportAccess.IsVisibleTo(report, caller) ? report : null;
    }

    public async Task<CarDeleteOutcome> Delete(int id, CarReportCaller caller, CancellationToken ct)
    {
        // Going through visibility first means a report the caller may not see answers NotThere
        // rather than Refused, so its existence is not revealed.
        var report = await GetVisibleTo(id, caller, ct);
        if (report is null)
            return CarDeleteOutcome.NotThere;
        if (!CarSavedReportAccess.MayDelete(report, caller))
            return CarDeleteOutcome.Refused;
        // Zero rows deleted means the report went between the read above and this delete.
        return await _store.Delete(id, ct) == 0 ? CarDeleteOutcome.NotThere : CarDeleteOutcome.Removed;
    }
}
