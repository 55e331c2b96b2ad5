namespace TELTATRO.CreateAReport.Data;

using Dapper;
using MySqlConnector;

/// <summary>
/// Reads and writes saved reports: Dapper over a fresh MySqlConnector connection per call.
/// </summary>
public sealed class CarSavedReportRepository : ICarSavedReportStore
{
    /// <summary>
    /// One connection string serves every read and write in this class.
    /// </summary>
    private readonly string _writeConnectionString;

    public CarSavedReportRepository(string writeConnectionString) => _writeConnectionString = writeConnectionString;

    public async Task<List<CarSavedReport>> ListCandidatesFor(string userName, CancellationToken ct)
    {
        // The caller's name is matched case-insensitively in SQL.
        await using var conn = await Open(ct);
        // The gate re-checks every row.
        var rows = await conn.QueryAsync<CarSavedReport>(new CommandDefinition(
            "SELECT ID, UserName, Name, QuerySql, IsCompanyWide, SavedByName, CreatedDate, LastRunDate "
            + "FROM CAR_SavedReport WHERE (LOWER(UserName) = LOWER(@userName) OR IsCompanyWide = 1) "
            + "ORDER BY CreatedDate DESC, ID DESC",
            new { userName },
            cancellationToken: ct));
        return rows.ToList();
    }

    public async Task<CarSavedReport?> Get(int id, CancellationToken ct)
    {
        await using var conn = await Open(ct);
        // Null when no row has this ID.
        return await conn.QuerySingleOrDefaultAsync<CarSavedReport>(new CommandDefinition(
            "SELECT ID, UserName, Name, CARReportDataJson, QuerySql, IsCompanyWide, SavedByName, CreatedDate, LastRunDate FROM CAR_SavedReport WHERE ID = @id",
            new { id },
            cancellationToken: ct));
    }

    public async Task<CarSavedReport> Add(CarSavedReport report, CancellationToken ct)
    {
        // Only these fields are copied. Any incoming ID or LastRunDate is ignored, CreatedDate is
        // set here in UTC, and SavedByName is trimmed and clipped, or null when blank. UserName
        // and Name are stored as given.
        var saved = new CarSavedReport
        {
            UserName = report.UserName,
            Name = report.Name,
            CARReportDataJson = report.CARReportDataJson,
            QuerySql = report.QuerySql,
            IsCompanyWide = report.IsCompanyWide,
            SavedByName = CarSavedReportOwner.NormalizeDisplayName(report.SavedByName),
            CreatedDate = DateTime.UtcNow
        };

        await using var conn = await Open(ct);
        // LAST_INSERT_ID() is per-connection on MySQL/MariaDB.
        var id = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "INSERT INTO CAR_SavedReport (UserName, Name, CARReportDataJson, QuerySql, IsCompanyWide, SavedByName, CreatedDate) "
            + "VALUES (@UserName, @Name, @CARReportDataJson, @QuerySql, @IsCompanyWide, @SavedByName, @CreatedDate); "
            + "SELECT LAST_INSERT_ID();",
            saved,
            cancellationToken: ct));
        // The ID comes from the same command as the insert, so it belongs to this row.
        saved.ID = id;
        return saved;
    }

    public async Task<int> Delete(int id, CancellationToken ct)
    {
        await using var conn = await Open(ct);
        // Returns the number of rows removed. Zero means no report had this ID.
        return await conn.ExecuteAsync(new CommandDefinition("DELETE FROM CAR_SavedReport WHERE ID = @id", new { id }, cancellationToken: ct));
    }

    public async Task SetLastRunDate(int id, DateTime lastRunDateUtc, CancellationToken ct)
    {
        await using var conn = await Open(ct);
        // An ID with no row changes nothing, and nothing reports it.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE CAR_SavedReport SET LastRunDate = @lastRunDateUtc WHERE ID = @id",
            new { id, lastRunDateUtc },
            cancellationToken: ct));
    }

    /// <summary>
    /// The caller owns the returned open connection and disposes it.
    /// </summary>
    private async Task<MySqlConnection> Open(CancellationToken ct)
    {
        var conn = new MySqlConnection(_writeConnectionString);
        await conn.OpenAsync(ct);
        return conn;
    }
}
