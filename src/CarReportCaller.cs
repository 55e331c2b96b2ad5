namespace TELTATRO.CreateAReport.Data;

/// <summary>
/// Who is looking at reports, by login name.
/// IsAdmin is what lets someone remove others' reports; it defaults to false
/// so a caller is never an admin unless the client says so.
/// </summary>
public record CarReportCaller(string UserName, bool IsAdmin = false);

/// <summary>Reads the signed-in caller; null when nobody is signed in.</summary>
public interface ICarReportCallerSource
{
    /// <summary>
    /// Asked once per List, Run or Delete. A null caller, or a null or empty name, counts as nobody
    /// signed in.
    /// </summary>
    Task<CarReportCaller?> Current();
}
