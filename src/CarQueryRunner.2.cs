using System.Data.Common;
using TELTATRO.Common.Database;
using TELTATRO.Common.Logging;
using MySqlConnector;

namespace TELTATRO.CreateAReport.Data;

/// <summary>
/// Outcome of one query run. On success Failure stays None, the enum's first value, and the other
/// members carry the data. On failure only Failure, and for a refusal ModelMessage, are set.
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

public sealed class CarQueryRunner : ICarQueryRunner
{
    private readonly string connectionString;
    private readonly IErrorLogger errorLogger;

    public CarQueryRunner(string connectionString, IErrorLogger errorLogger)
    {
        this.connectionString = connectionString;
        this.errorLogger = errorLogger;
    }

    public async Task<CarQueryResult> Run(string sql, int rowLimit, CancellationToken ct)
    {
        DbConnection connection;
        try
        {
            connection = MySqlLocalDb.CreateConnection(connectionString, ensureSchema: false);
            await connection.OpenAsync(ct);
        }
        catch (Exception ex) when (LogFailure(ex))
        {
            return new CarQueryResult { Failure = CarRunFailure.DatabaseUnavailable };
        }

        // The statement is checked against the open connection before it runs. A refusal returns
        // its ModelMessage and no rows.
        using var reader = new PermittedReader(connection);
        var allow = reader.Plan(sql);
        if (allow.Outcome != PermittedOutcome.Permitted)
        {
            return new CarQueryResult
            {
                Failure = CarRunFailure.QueryRefused,
                ModelMessage = allow.ModelMessage,
            };
        }

        try
        {
            using var sqlCommand = sql.ToDbCommand(connection);
            sqlCommand.CommandTimeout = CarQueryAllowlist.CommandTimeoutSeconds;
            var rows = new List<IReadOnlyDictionary<string, object?>>();
            string[] columns;
            using (var data = await sqlCommand.ExecuteReaderAsync(ct))
            {
                columns = new string[data.FieldCount];
                for (var i = 0; i < data.FieldCount; i++)
                {
                    columns[i] = data.GetName(i);
                }

                while (await data.ReadAsync(ct))
                {
                    // Ordinal keys keep names that differ only by case apart. A repeated column
                    // name collapses into one key, and the later column's value wins.
                    var row = new Dictionary<string, object?>(columns.Length, StringComparer.Ordinal);
                    for (var i = 0; i < columns.Length; i++)
                    {
                        row[columns[i]] = CarValues.FromDb(await data.GetFieldValueAsync<object>(i, ct));
                    }

                    rows.Add(row);
                }
            }

            return new CarQueryResult
            {
                Columns = columns,
                Rows = rows,
                Truncated = CarRunSupport.Truncate(rows, rowLimit),
                DataReadAtUtc = DateTime.UtcNow,
            };
        }
        catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.QueryExecutionTimeout)
        {
            ((IEventLogger)errorLogger).AddToErrorLog(ex,
                "A Create-A-Report query reached the CARQueryMaxTime timeout.",
                "Check the CARQueryMaxTime setting and whether the query scans a very large table.",
                Guid.NewGuid().ToString("N"));
            return new CarQueryResult { Failure = CarRunFailure.TimedOut };
        }
        catch (Exception ex) when (LogFailure(ex))
        {
            return new CarQueryResult { Failure = CarRunFailure.QueryFailed };
        }
    }

    /// <summary>
    /// Always true, so it can sit in an exception filter and log without deciding anything.
    /// </summary>
    private bool LogFailure(Exception ex)
    {
        ((IEventLogger)errorLogger).AddToErrorLog(ex,
            "A Create-A-Report query could not be run.",
            "Check that the database is reachable and the CreateAReportRead connection is configured.",
            Guid.NewGuid().ToString("N"));
        return true;
    }
}
