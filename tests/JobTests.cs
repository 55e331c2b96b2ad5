/*
 * Integration tests that drive ICarSavedReports the way a host does. Each test builds either a
 * plain service collection or a started host with a recording logger, a fixed caller source, and
 * in-memory configuration holding the read and write connection strings and the row limit. It then
 * resolves the service from a new scope. Rows are seeded directly through CarSavedReportRepository
 * on the write login, with owner names made unique per test so reports left by other runs stay out
 * of the way. Logins come from environment variables read by Db, so most tests need the local
 * database running.
 */
namespace TELTATRO.CreateAReport.Data.Tests;

using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TELTATRO.Common.Logging;
using static CarSavedReportsRegistration;

/// <summary>Each job as a host joins the library: AddCarSavedReports against the local MariaDB.</summary>
public class JobTests
{
    [Fact]
    public async Task WithoutBothConnectionStringsTheServiceIsUnavailableAndEachGapIsLoggedAtStart()
    {
        var logger = new RecordingLogger();
        // Only the read string is supplied, so the test expects exactly one entry at start, naming
        // the write key. It also expects List to report DatabaseUnavailable rather than throw.
        var fromConfiguration = Configuration(Db.Read, write: null, rowLimit: null);
        using (var host = await Start(logger, services => services.AddCarSavedReports(fromConfiguration)))
        {
            Assert.Contains(WriteConnectionKey, Assert.Single(logger.Entries));
            Assert.True((await Resolve(host.Services).List(default)).DatabaseUnavailable);
        }

        // The same recording logger serves both hosts, so its entries are cleared before the
        // second host's count is checked.
        logger.Entries.Clear();
        // An empty options delegate leaves both connection strings unset, so two entries are
        // expected, the read one before the write one.
        using (await Start(logger, services => services.AddCarSavedReports(options => { })))
        {
            Assert.Collection(logger.Entries,
                entry => Assert.Contains("ReadConnectionString", entry),
                entry => Assert.Contains("WriteConnectionString", entry));
        }
    }

    [Fact]
    public async Task ListShowsOwnAndCompanyWideReportsNewestFirst()
    {
        var me = Unique("Ann");
        var other = Unique("Bob");
        // Saved under the upper-cased owner name yet listed for the caller as given, so owner
        // matching is expected to ignore letter case.
        var mine = await Save(me.ToUpperInvariant(), "SELECT 1 AS n", savedBy: "Ann A");
        // Another owner's private report must stay hidden, while that owner's company-wide report
        // is listed.
        var hidden = await Save(other, null);
        var shared = await Save(other, null, companyWide: true);

        var reports = (await Reports(new(me)).List(default)).Reports;

        Assert.DoesNotContain(reports, report => report.ID == hidden.ID);
        var own = reports.Single(report => report.ID == mine.ID);
        var company = reports.Single(report => report.ID == shared.ID);
        // The shared report was saved after the caller's own, so newest-first order puts it
        // earlier in the list.
        Assert.True(reports.IndexOf(company) < reports.IndexOf(own));
        Assert.Equal((true, true, true, "Ann A"), (own.IsMine, own.CanDelete, own.CanRefresh, own.SavedByName));
        // With no saved-by name given, the test expects the owner name in its place, and another
        // owner's report allows neither delete nor refresh.
        Assert.Equal((false, false, false, other), (company.IsMine, company.CanDelete, company.CanRefresh, company.SavedByName));

        // With no signed-in caller, the list is empty, but this is not reported as a database
        // failure.
        var nobody = await Reports(null).List(default);
        Assert.Equal((0, false), (nobody.Reports.Count, nobody.DatabaseUnavailable));
    }

    [Fact]
    public async Task RunRereadsTheStoredQueryOrAnswersTheSavedLayout()
    {
        var me = Unique("Ann");
        // The saved layout carries a stale row n=9, while the query yields 1, 2 and 3 from
        // MariaDB's sequence table.
        var saved = await Save(me, "SELECT seq AS n FROM seq_1_to_3", """{"columns":[{"field":"n"}],"rows":[{"n":9}]}""");

        // With a row limit of 2, the rerun keeps rows 1 and 2 and sets Truncated. A successful run
        // also stamps LastRunDate, which is checked by re-reading the row.
        var run = await Reports(new(me), rowLimit: "2").Run(saved.ID, default);

        Assert.Equal(CarRunFailure.None, run.Failure);
        Assert.Equal("""[{"n":1},{"n":2}]""", JsonNode.Parse(run.Report!.ReportJson)!["rows"]!.ToJsonString());
        Assert.True(run.Report.Truncated);
        Assert.NotNull((await new CarSavedReportRepository(Db.Write).Get(saved.ID, default))!.LastRunDate);

        // With no stored query, Run hands back the saved layout JSON unchanged and marks it as not
        // refreshable.
        var asSaved = await Save(me, null, """{"rows":[{"n":9}]}""");
        var plain = await Reports(new(me)).Run(asSaved.ID, default);
        Assert.Equal((asSaved.CARReportDataJson, false), (plain.Report!.ReportJson, plain.Report.CanRefresh));
    }

    /// <summary>
    /// Cases: a plain DELETE and one behind a WITH clause are refused before running. A layout that
    /// is not JSON and a query naming an unknown column both end as QueryFailed. A layout asking
    /// for a field the query no longer returns ends as ColumnsChanged.
    /// </summary>
    [Theory]
    [InlineData("DELETE FROM CAR_SavedReport", """{"rows":[]}""", CarRunFailure.QueryRefused)]
    [InlineData("WITH a AS (SELECT 1 AS n) DELETE FROM CAR_SavedReport", """{"rows":[]}""", CarRunFailure.QueryRefused)]
    [InlineData("SELECT seq AS n FROM seq_1_to_3", "{not json", CarRunFailure.QueryFailed)]
    [InlineData("SELECT seq AS n FROM seq_1_to_3", """{"columns":[{"field":"gone"}]}""", CarRunFailure.ColumnsChanged)]
    [InlineData("SELECT nope FROM seq_1_to_3", """{"rows":[]}""", CarRunFailure.QueryFailed)]
    public async Task RunAnswersEachFailureWithItsSentenceAndLogsIt(string query, string layout, CarRunFailure failure)
    {
        var me = Unique("Ann");
        var logger = new RecordingLogger();
        var saved = await Save(me, query, layout);

        var run = await Reports(new(me), logger).Run(saved.ID, default);

        // Every failure carries the fixed sentence that CarRunFailureMessages gives for it,
        // carries no report, and logs at least one entry.
        Assert.Equal((failure, CarRunFailureMessages.For(failure), null), (run.Failure, run.FailureMessage, run.Report));
        Assert.NotEmpty(logger.Entries);
    }

    [Fact]
    public async Task RunOfAReportTheCallerMayNotSeeIsNotThere()
    {
        var saved = await Save(Unique("Bob"), "SELECT 1 AS n");

        // Admin rights do not reach another owner's private report for Run: both an admin and an
        // absent caller get NotThere.
        Assert.Equal(CarRunFailure.NotThere, (await Reports(new(Unique("Ann"), IsAdmin: true)).Run(saved.ID, default)).Failure);
        Assert.Equal(CarRunFailure.NotThere, (await Reports(null).Run(saved.ID, default)).Failure);
    }

    [Fact]
    public async Task DeleteFollowsTheAccessRules()
    {
        var owner = Unique("Ann");
        var first = await Save(owner, null, companyWide: true);
        var second = await Save(owner, null);

        // The steps depend on order: a stranger is refused, the owner (in another letter case)
        // deletes, a second delete finds nothing, and an admin may delete someone else's private
        // report.
        Assert.Equal(CarDeleteOutcome.Refused, await Reports(new(Unique("Bob"))).Delete(first.ID, default));
        Assert.Equal(CarDeleteOutcome.Deleted, await Reports(new(owner.ToUpperInvariant())).Delete(first.ID, default));
        Assert.Equal(CarDeleteOutcome.NotThere, await Reports(new(owner)).Delete(first.ID, default));
        Assert.Equal(CarDeleteOutcome.Deleted, await Reports(new(Unique("Root"), IsAdmin: true)).Delete(second.ID, default));
    }

    [Fact]
    public async Task AddStoresTheReportUnderANewId()
    {
        var repository = new CarSavedReportRepository(Db.Write);
        var owner = Unique("ann");
        // Taken before Add so that CreatedDate can be bounded between this moment and the time
        // just after.
        var before = DateTime.UtcNow;

        var saved = await repository.Add(new CarSavedReport
        {
            UserName = owner, Name = "Sales", CARReportDataJson = "{}", QuerySql = "SELECT 1",
            IsCompanyWide = true, SavedByName = "  Ann A  ",
        }, default);

        Assert.InRange(saved.CreatedDate, before, DateTime.UtcNow);
        // SavedByName is expected back trimmed, both on the returned record and on the stored row.
        Assert.Equal("Ann A", saved.SavedByName);
        var stored = (await repository.Get(saved.ID, default))!;
        Assert.Equal((owner, "Sales", "{}", "SELECT 1", true, "Ann A"),
            (stored.UserName, stored.Name, stored.CARReportDataJson, stored.QuerySql, stored.IsCompanyWide, stored.SavedByName));
    }

    [Fact]
    public async Task AnUnreachableDatabaseAnswersDatabaseUnavailable()
    {
        // Nothing listens on port 1 of the loopback address, and the five-second connect timeout
        // bounds how long the test waits.
        const string nowhere = "Server=127.0.0.1;Port=1;User ID=nobody;Connection Timeout=5";
        var logger = new RecordingLogger();

        Assert.True((await Reports(new("ann"), logger, write: nowhere).List(default)).DatabaseUnavailable);
        Assert.Equal(CarRunFailure.DatabaseUnavailable, (await new CarQueryRunner(nowhere, logger).Run("SELECT 1", 10, default)).Failure);
        // One entry for the List through the service and one for the Run on a directly built
        // runner.
        Assert.Equal(2, logger.Entries.Count);
    }

    /// <summary>
    /// Appends the first eight hex digits of a fresh GUID, so repeated runs against the same
    /// database do not share owners.
    /// </summary>
    internal static string Unique(string name) => name + Guid.NewGuid().ToString("N")[..8];

    internal static Task<CarSavedReport> Save(string owner, string? query, string layout = """{"rows":[]}""", bool companyWide = false, string? savedBy = null)
        => new CarSavedReportRepository(Db.Write).Add(new CarSavedReport
        {
            UserName = owner, Name = "report", CARReportDataJson = layout, QuerySql = query,
            IsCompanyWide = companyWide, SavedByName = savedBy,
        }, default);

    /// <summary>
    /// Builds a fresh container on each call, with the given caller fixed, the real read login, the
    /// write login unless overridden, and a row limit of 100 by default.
    /// </summary>
    private static ICarSavedReports Reports(CarReportCaller? caller, RecordingLogger? logger = null, string rowLimit = "100", string? write = null)
        => Resolve(new ServiceCollection()
            .AddSingleton<IErrorLogger>(logger ?? new RecordingLogger())
            .AddSingleton<ICarReportCallerSource>(new Caller(caller))
            .AddCarSavedReports(Configuration(Db.Read, write ?? Db.Write, rowLimit))
            .BuildServiceProvider());

    /// <summary>
    /// The service is taken from a new scope, as Program does.
    /// </summary>
    private static ICarSavedReports Resolve(IServiceProvider services)
        => services.CreateScope().ServiceProvider.GetRequiredService<ICarSavedReports>();

    /// <summary>
    /// A null value makes that key read as missing, which is how tests produce an absent setting.
    /// </summary>
    private static IConfiguration Configuration(string? read, string? write, string? rowLimit)
        => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            [ReadConnectionKey] = read, [WriteConnectionKey] = write, [RowLimitKey] = rowLimit,
        }).Build();

    /// <summary>
    /// An empty builder brings no default configuration or logging, so only what the register
    /// delegate adds is present. Start-time entries are expected once StartAsync returns.
    /// </summary>
    private static async Task<IHost> Start(RecordingLogger logger, Action<IServiceCollection> register)
    {
        var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
        builder.Services.AddSingleton<IErrorLogger>(logger);
        register(builder.Services);
        var host = builder.Build();
        await host.StartAsync();
        return host;
    }

    /// <summary>
    /// Answers the caller given at construction every time, including null for no signed-in user.
    /// </summary>
    private sealed class Caller(CarReportCaller? caller) : ICarReportCallerSource
    {
        public Task<CarReportCaller?> Current() => Task.FromResult(caller);
    }
}

/// <summary>The two logins of scripts/start-db.sh, from the environment it exports.</summary>
internal static class Db
{
    /// <summary>
    /// Read when Db is first used; a missing variable throws with a hint, failing every test that
    /// touches Db.
    /// </summary>
    public static readonly string Read = Setting("ConnectionStrings__CreateAReportRead");
    public static readonly string Write = Setting("ConnectionStrings__CreateAReportWrite");

    private static string Setting(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"{name} is not set: run the tests through scripts/start-db.sh.");
}

internal sealed class RecordingLogger : IErrorLogger
{
    /// <summary>
    /// Only the message is kept, so tests match on message text alone.
    /// </summary>
    public List<string> Entries { get; } = new();

    public void AddToErrorLog(Exception ex, string message, string whatToCheck, string id) => Entries.Add(message);

    public void AddToErrorLog(string message, string whatToCheck, string id) => Entries.Add(message);
}
