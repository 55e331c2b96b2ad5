/*
 * Tests of the rules the service rests on: the SQL guard CarDb.RejectIfUnsafe, the row limit and
 * session handling of CarQueryRunner, the field check of CarReportLayout, and the name handling of
 * CarSavedReportOwner. The guard, layout and name tests need no database, while the runner tests
 * use the read login from Db.
 */
namespace TELTATRO.CreateAReport.Data.Tests;

using System.Text.Json.Nodes;
using MySqlConnector;

/// <summary>The rules the jobs rest on: the query guard, the runner's limits, layouts and names.</summary>
public class RuleTests
{
    [Theory]
    [InlineData("SELECT ';' AS v # ; DELETE FROM CAR_SavedReport\n", null)]
    [InlineData("/* SELECT */ DELETE FROM CAR_SavedReport", "only read-only")]
    [InlineData("SELECT '/*' AS a; DELETE FROM CAR_SavedReport -- */", "single statement")]
    [InlineData("SELECT 1 /*!50000 ; DROP TABLE CAR_SavedReport */", "executable comments")]
    [InlineData("SELECT 1 /*M! , SLEEP(9) */", "executable comments")]
    [InlineData("UPDATE CAR_SavedReport SET Name = ''", "only read-only")]
    [InlineData("SELECT 1 INTO OUTFILE '/tmp/out'", "INTO OUTFILE")]
    public void RejectIfUnsafeSeesThroughCommentsAndQuotes(string sql, string? reason)
    {
        var refusal = CarDb.RejectIfUnsafe(sql);

        if (reason is null) Assert.Null(refusal);
        else Assert.Contains(reason, refusal);
    }

    [Fact]
    public async Task ExactlyTheRowLimitIsNotTruncated()
    {
        // A limit equal to the row count returns all three rows unflagged, so truncation needs
        // more rows than the limit.
        var result = await new CarQueryRunner(Db.Read, new RecordingLogger()).Run("SELECT seq FROM seq_1_to_3", 3, default);

        Assert.Equal((3, false), (result.Rows.Count, result.Truncated));
    }

    [Fact]
    public async Task AQueryStillRunsWhenTheSessionHeldAQuotingMode()
    {
        // One pooled connection that keeps its session, so the runner gets the mode set here.
        var pooled = Db.Read + ";Connection Reset=false;Maximum Pool Size=1";
        await using (var connection = new MySqlConnection(pooled))
        {
            await connection.OpenAsync();
            // ANSI_QUOTES would read the double-quoted text as an identifier, and
            // NO_BACKSLASH_ESCAPES would end it at the backslash, yet the runner is expected to
            // succeed.
            await new MySqlCommand("SET SESSION sql_mode = 'ANSI_QUOTES,NO_BACKSLASH_ESCAPES'", connection).ExecuteNonQueryAsync();
        }

        var result = await new CarQueryRunner(pooled, new RecordingLogger()).Run("""SELECT "it\"s" AS v""", 10, default);

        Assert.Equal(CarRunFailure.None, result.Failure);
        Assert.Equal("it\"s", Assert.Single(result.Rows)["v"]);
    }

    [Fact]
    public void MissingFieldsListsEachAbsentFieldOnceInOrder()
    {
        var layout = JsonNode.Parse("""
            {"columns":[{"field":"Amount"},{"field":"region"},{"field":"Amount"},{"title":"x"},{"field":""}],
             "groupField":"year","title":"Sales"}
            """)!;

        // Matching is case-sensitive, so Amount is missing beside amount. It is listed once
        // despite two columns. Entries without a field or with an empty one are skipped, and
        // groupField is checked after the columns. A non-object layout yields nothing.
        Assert.Equal(new[] { "Amount", "year" }, CarReportLayout.MissingFields(layout, new[] { "amount", "region" }));
        Assert.Empty(CarReportLayout.MissingFields(JsonNode.Parse("[1]")!, Array.Empty<string>()));
    }

    [Fact]
    public void NamesAreTrimmedAndClippedWithoutSplittingASurrogatePair()
    {
        // The emoji takes two UTF-16 units starting at the last allowed position, so clipping
        // drops the whole emoji and the b after it.
        var name = new string('a', CarSavedReportOwner.MaxNameLength - 1) + "\U0001F600b";

        Assert.Equal(new string('a', CarSavedReportOwner.MaxNameLength - 1), CarSavedReportOwner.ClipName(name));
        // A display name of only spaces normalizes to null.
        Assert.Null(CarSavedReportOwner.NormalizeDisplayName("   "));
    }
}
