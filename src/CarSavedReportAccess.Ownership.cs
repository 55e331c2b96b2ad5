namespace TELTATRO.CreateAReport.Data;

/// <summary>
/// One normalisation of who is saving and looking, shared by the service, the
/// gate and the access rules: names compare lower-cased.
/// </summary>
public static partial class CarSavedReportOwner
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
public static partial class CarSavedReportAccess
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
        var callerName = CarSavedReportOwner.Normalize(caller.UserName);
        // A report whose UserName is null or empty belongs to nobody. Only an admin can remove it.
        return owner is not null && callerName is not null && owner == callerName;
    }
}
