// Stand-in for the maker's logging library TELTATRO.Common.Logging, which cannot be had here:
// the interface with only the members this project calls, and a logger that writes each entry to
// standard error.
namespace TELTATRO.Common.Logging;

public interface IErrorLogger
{
    void AddToErrorLog(Exception ex, string message, string whatToCheck, string id);
    void AddToErrorLog(string message, string whatToCheck, string id);
}

public sealed class StandardErrorLogger : IErrorLogger
{
    public void AddToErrorLog(Exception ex, string message, string whatToCheck, string id)
        => Console.Error.WriteLine($"[{id}] {message} {whatToCheck}{Environment.NewLine}{ex}");

    public void AddToErrorLog(string message, string whatToCheck, string id)
        => Console.Error.WriteLine($"[{id}] {message} {whatToCheck}");
}
