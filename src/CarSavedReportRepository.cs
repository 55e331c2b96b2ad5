/*
 * Add copies the incoming report into a new object, stamps CreatedDate in UTC and tidies
 * SavedByName, then inserts it and reads back the generated ID in the same batch. Each call opens
 * its own connection from the write connection string through Open and disposes it when the call
 * ends.
 */
namespace TELTATRO.CreateAReport.Data;

using Dapper;
using MySqlConnector;

/// <summary>
/// Reads and writes saved reports: Dapper over a fresh MySqlConnector connection per call.
/// </summary>
public sealed partial class CarSavedReportRepository : ICarSavedReportStore
{
    private readonly string _writeConnectionString;

    public CarSavedReportRepository(string writeConnectionString) => _writeConnectionString = writeConnectionString;

    public async Task<CarSavedReport> Add(CarSavedReport report, CancellationToken ct)
    {
        // Only the listed fields are copied, so any ID or LastRunDate on the incoming report is
        // dropped, and the caller gets this new object back rather than its own.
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

        // The insert and SELECT LAST_INSERT_ID() run as one command on this connection, so the ID
        // read back belongs to the row just inserted.
        await using var conn = await Open(ct);
        // LAST_INSERT_ID() is per-connection on MySQL/MariaDB.
        var id = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "INSERT INTO CAR_SavedReport (UserName, Name, CARReportDataJson, QuerySql, IsCompanyWide, SavedByName, CreatedDate) "
            + "VALUES (@UserName, @Name, @CARReportDataJson, @QuerySql, @IsCompanyWide, @SavedByName, @CreatedDate); "
            + "SELECT LAST_INSERT_ID();",
            saved,
            cancellationToken: ct));
        saved.ID = id;
        return saved;
    }

    private async Task<MySqlConnection> Open(CancellationToken ct)
    {
        // The caller owns the opened connection and must dispose it, as Add does with await using.
        var conn = new MySqlConnection(_writeConnectionString);
        await conn.OpenAsync(ct);
        return conn;
    }
}
