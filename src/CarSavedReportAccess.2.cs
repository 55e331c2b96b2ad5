namespace TELTATRO.CreateAReport.Data;

/// <summary>
/// One normalisation of who is saving and looking, shared by the service, the
/// gate and the access rules: names compare lower-cased.
/// </summary>
public static class CarSavedReportOwner
{
    public static string? Normalize(string? callerName)
    {
        // Lower-cases with the invariant culture so "UserA" and "usera" compare equal.
        // Whitespace-only names are kept, not treated as empty.
        return string.IsNullOrEmpty(callerName) ? null : callerName.ToLowerInvariant();
    }
}

/// <summary>
/// The rules for who owns and may remove a saved report, kept apart from the
/// transport so the access logic can be tested on its own.
/// </summary>
public static class CarSavedReportAccess
{
    /// <summary>
    /// An admin may remove anyone's report; anyone else only their own.
    /// </summary>
    public static bool MayDelete(CarSavedReport report, CarReportCaller caller)
    {
        if (caller.IsAdmin) return true;
        return IsMine(report, caller);
    }

    public static bool IsMine(CarSavedReport report, CarReportCaller caller)
    {
        var owner = CarSavedReportOwner.Normalize(report.UserName);
        var someone = CarSavedReportOwner.Normalize(caller.UserName);
        // A report whose UserName is null or empty belongs to nobody. Only an admin can remove it.
        return owner is not null && someone is not null && owner == someone;
    }
}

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
