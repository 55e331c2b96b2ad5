using Dapper;
using MySqlConnector;

namespace TELTATRO.CreateAReport.Data;

/// <summary>
/// Outcome of one query run. On success Failure stays None, the enum's first value, and the other
/// members carry the data. On failure there are no rows: Failure says why, and for a refusal
/// ModelMessage gives the reason.
/// </summary>
public sealed class CarQueryResult
{
    public IReadOnlyList<string> Columns { get; set; } = Array.Empty<string>();
    public IReadOnlyList<IReadOnlyDictionary<string, object?>> Rows { get; set; } =
        Array.Empty<IReadOnlyDictionary<string, object?>>();
    public bool Truncated { get; set; }
    public DateTime DataReadAtUtc { get; set; }
    public CarRunFailure Failure { get; set; }
    public string ModelMessage { get; set; } = "";
}

public interface ICarQueryRunner
{
    Task<CarQueryResult> Run(string sql, int rowLimit, CancellationToken ct);
}

public sealed partial class CarQueryRunner : ICarQueryRunner
{
    public async Task<CarQueryResult> Run(string sql, int rowLimit, CancellationToken ct)
    {
        await using var connection = new MySqlConnection(_readConnectionString);
        try
        {
            await connection.OpenAsync(ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && LogFailure(ex))
        {
            return new CarQueryResult { Failure = CarRunFailure.DatabaseUnavailable };
        }

        // The statement is checked against the open connection before it runs. A refusal returns
        // its ModelMessage and no rows. The session first drops the sql_modes that would make the
        // server read quotes and backslashes otherwise than CarDb does, and opens a transaction
        // that RollBack ends.
        var sqlMode = await connection.ExecuteScalarAsync<string>(
            new CommandDefinition("SELECT @@SESSION.sql_mode", cancellationToken: ct));
        await connection.ExecuteAsync(new CommandDefinition(
            "SET SESSION sql_mode = @sqlMode; START TRANSACTION",
            new { sqlMode = CarDb.WithoutQuotingSqlModes(sqlMode) },
            cancellationToken: ct));
        var refusal = CarDb.RejectIfUnsafe(sql);
        if (refusal is not null)
        {
            return new CarQueryResult
            {
                Failure = CarRunFailure.QueryRefused,
                ModelMessage = refusal,
            };
        }

        try
        {
            using var runLimit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            return await Read(connection, sql, rowLimit, runLimit);
        }
        catch (MySqlException ex) when (IsTimeout(ex))
        {
            _errorLogger.AddToErrorLog(ex,
                "A Create-A-Report query reached the CARQueryMaxTime timeout.",
                "Check the CARQueryMaxTime setting and whether the query scans a very large table.",
                Guid.NewGuid().ToString("N"));
            return new CarQueryResult { Failure = CarRunFailure.TimedOut };
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Read's own deadline ended the run, not the caller.
            return FailedAndLogged(CarRunFailure.TimedOut, ex);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && LogFailure(ex))
        {
            return new CarQueryResult { Failure = CarRunFailure.QueryFailed };
        }
        finally
        {
            await RollBack(connection);
        }
    }

    /// <summary>
    /// Always true, so it can sit in an exception filter and log without deciding anything.
    /// </summary>
    private bool LogFailure(Exception ex)
    {
        _errorLogger.AddToErrorLog(ex,
            "A Create-A-Report query could not be run.",
            "Check that the database is reachable and the CreateAReportRead connection is configured.",
            Guid.NewGuid().ToString("N"));
        return true;
    }
}
