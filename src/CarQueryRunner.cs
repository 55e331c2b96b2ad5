namespace TELTATRO.CreateAReport.Data;

using TELTATRO.Common.Logging;
using MySqlConnector;

/// <summary>Carries out a report's query against the read database.</summary>
public sealed partial class CarQueryRunner : ICarQueryRunner
{
    /// <summary>
    /// The same 30 seconds serves as the driver's command timeout and as the cancellation deadline
    /// set in Read.
    /// </summary>
    private const int CommandTimeoutSeconds = 30;
    /// <summary>MySQL server error "Query execution was interrupted, maximum statement execution time exceeded" — MariaDB/MySQL servers use this for long-running SELECT statements.</summary>
    private const MySqlErrorCode ServerQueryTimeoutErrorCode = MySqlErrorCode.QueryTimeout;

    private readonly string _readConnectionString;
    private readonly IErrorLogger _errorLogger;

    public CarQueryRunner(string readConnectionString, IErrorLogger errorLogger)
    {
        _readConnectionString = readConnectionString;
        _errorLogger = errorLogger;
    }

    /// <summary>
    /// Sets the caller's CancellationTokenSource to cancel after the timeout. Reads at most
    /// rowLimit rows and flags Truncated when more were on offer.
    /// </summary>
    private static async Task<CarQueryResult> Read(MySqlConnection conn, string sql, int rowLimit, CancellationTokenSource runLimit)
    {
        // Started before the command executes, so the deadline covers executing and reading alike.
        runLimit.CancelAfter(TimeSpan.FromSeconds(CommandTimeoutSeconds));
        var token = runLimit.Token;
        await using var cmd = new MySqlCommand(sql, conn) { CommandTimeout = CommandTimeoutSeconds };
        var reader = await cmd.ExecuteReaderAsync(token);
        CarQueryResult? result = null;
        try
        {
            // Taken once the reader is open and before any row is read.
            var readAtUtc = DateTime.UtcNow;
            var columns = new List<string>(reader.FieldCount);
            for (var i = 0; i < reader.FieldCount; i++) columns.Add(reader.GetName(i));

            var rows = new List<IReadOnlyDictionary<string, object?>>();
            var truncated = false;
            while (await reader.ReadAsync(token))
            {
                // A row past the limit has to be read before truncation is known. With rowLimit
                // 100, a 101st row sets Truncated, while exactly 100 rows does not.
                if (rows.Count >= rowLimit)
                {
                    truncated = true;
                    CancelRest(cmd);
                    break;
                }
                // Columns that share a name share a key, so the later column's value overwrites
                // the earlier one.
                var row = new Dictionary<string, object?>(columns.Count);
                for (var i = 0; i < columns.Count; i++)
                    row[columns[i]] = CarDb.Normalize(reader.GetValue(i));
                rows.Add(row);
            }

            result = new CarQueryResult { Columns = columns, Rows = rows, Truncated = truncated, DataReadAtUtc = readAtUtc };
            return result;
        }
        finally
        {
            // Cancelling a truncated read leaves the rest of the rows unsent, so the reader can fail
            // here after the data was captured.
            try { await reader.DisposeAsync(); }
            catch (MySqlException) when (result is { Truncated: true }) { /* The captured rows stand: reading stops here. */ }
        }
    }

    // The stop was asked for rather than an error. Best-effort and never waited on, because this is raised from inside the reader's own reading and a synchronous server call there can itself be the thing being stopped.
    private static void CancelRest(MySqlCommand cmd)
    {
        try { cmd.Cancel(); }
        catch (Exception) { }
    }

    // The run is over: nothing it wrote is to survive. Best-effort, because the connection closing does the same thing and may be all that can still run.
    // Uncancelled: reached mid-cancel, where the cancel it would pass along is the run's own and already over.
    private static async Task RollBack(MySqlConnection conn)
    {
        try
        {
            await using var rollback = new MySqlCommand("ROLLBACK", conn);
            await rollback.ExecuteNonQueryAsync(CancellationToken.None);
        }
        catch { }
    }

    /// <summary>
    /// A client-side command timeout and the server's statement-time limit both count as a timeout.
    /// </summary>
    private static bool IsTimeout(MySqlException ex)
        => ex.ErrorCode == MySqlErrorCode.CommandTimeoutExpired || ex.ErrorCode == ServerQueryTimeoutErrorCode;

    /// <summary>
    /// No rows come back. DataReadAtUtc holds the time of the failure.
    /// </summary>
    private static CarQueryResult Failed(CarRunFailure failure, string modelMessage) => new()
    {
        Failure = failure,
        ModelMessage = modelMessage,
        DataReadAtUtc = DateTime.UtcNow
    };

    /// <summary>
    /// Each failure is logged under a new GUID. The model only ever sees the fixed sentence for the
    /// failure, never the exception text.
    /// </summary>
    private CarQueryResult FailedAndLogged(CarRunFailure failure, Exception ex)
    {
        _errorLogger.AddToErrorLog(
            ex,
            $"Create-A-Report query run failed: {failure}",
            "Check the read connection (ConnectionStrings:CreateAReportRead or CreateAReportDataOptions.ReadConnectionString) and the query behind the report.",
            Guid.NewGuid().ToString("N"));
        return Failed(failure, CarRunFailureMessages.For(failure));
    }
}
