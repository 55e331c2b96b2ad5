/*
 * Reads and writes the CAR_SavedReport table with Dapper over MySqlConnector. Each method opens
 * its own connection through Open and disposes it on return, so calls share no connection or
 * transaction. Visibility rules are not applied here; ListCandidatesFor and Get return raw rows
 * for the gate to filter.
 */
using Dapper;
using MySqlConnector;

namespace TELTATRO.CreateAReport.Data;

public interface ICarSavedReportStore
{
    // Everything this user could possibly see: their own reports and the
    // company-wide ones.
    Task<List<CarSavedReport>> ListCandidatesFor(string userName, CancellationToken ct);

    // One saved report, as written. Null when nothing has that ID.
    Task<CarSavedReport?> Get(int id, CancellationToken ct);

    Task<CarSavedReport> Add(CarSavedReport report, CancellationToken ct);
    Task<int> Delete(int id, CancellationToken ct);

    // Records when a saved report was last re-run.
    Task SetLastRunDate(int id, DateTime lastRunDateUtc, CancellationToken ct);
}

public sealed partial class CarSavedReportRepository : ICarSavedReportStore
{
    /// <summary>
    /// The name match is case-insensitive because LOWER is applied on both sides. A company-wide
    /// report the user owns appears once, since both conditions sit in one SELECT. Newest rows come
    /// first, and ID breaks ties on equal dates.
    /// </summary>
    public async Task<List<CarSavedReport>> ListCandidatesFor(string userName, CancellationToken ct)
    {
        await using var connection = await Open(ct);
        const string sql = @"
SELECT ID, UserName, SavedByName, Name, CreatedDate, CARReportDataJson,
       QuerySql, LastRunDate, IsCompanyWide
FROM CAR_SavedReport
WHERE LOWER(UserName) = LOWER(@userName) OR IsCompanyWide = 1
ORDER BY CreatedDate DESC, ID DESC";
        var rows = await connection.QueryAsync<CarSavedReport>(
            new CommandDefinition(sql, new { userName }, cancellationToken: ct));
        return rows.ToList();
    }

    /// <summary>
    /// QuerySingleOrDefault returns null when no row matches and throws if more than one does.
    /// </summary>
    public Task<CarSavedReport?> Get(int id, CancellationToken ct) =>
        QuerySingle(
            "SELECT ID, UserName, SavedByName, Name, CreatedDate, CARReportDataJson, QuerySql, LastRunDate, IsCompanyWide FROM CAR_SavedReport WHERE ID = @id",
            new { id }, ct);

    /// <summary>
    /// Returns the number of rows removed, which is 0 when the ID no longer exists.
    /// </summary>
    public async Task<int> Delete(int id, CancellationToken ct)
    {
        await using var connection = await Open(ct);
        return await connection.ExecuteAsync(
            new CommandDefinition("DELETE FROM CAR_SavedReport WHERE ID = @id", new { id }, cancellationToken: ct));
    }

    /// <summary>
    /// The affected-row count is not checked, so a report deleted between reading and this update
    /// is skipped silently.
    /// </summary>
    public async Task SetLastRunDate(int id, DateTime lastRunDateUtc, CancellationToken ct)
    {
        await using var connection = await Open(ct);
        const string sql = @"
UPDATE CAR_SavedReport
SET LastRunDate = @date
WHERE ID = @id";
        await connection.ExecuteAsync(
            new CommandDefinition(sql, new { id, date = lastRunDateUtc }, cancellationToken: ct));
    }

    private async Task<CarSavedReport?> QuerySingle(string sql, object parameters, CancellationToken ct)
    {
        await using var connection = await Open(ct);
        return await connection.QuerySingleOrDefaultAsync<CarSavedReport>(
            new CommandDefinition(sql, parameters, cancellationToken: ct));
    }
}
