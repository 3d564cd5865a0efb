/*
 * Checks GimsStats2 against the stub report server. Each test gets a fresh temp directory holding
 * the producers CSV and the cache path. It also gets a server on a free port, with the
 * process-wide default proxy aimed at it so report requests reach the stub. The tests check name
 * lookups per mode, inclusive rank ranges, cache-file freshness and a corrupt cache. Dispose stops
 * the server, restores the culture and deletes the directory.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Builder;
using MISFIT;
using Xunit;

// WebRequest.DefaultWebProxy is process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GimsStats2Tests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("gimsstats").FullName;
    readonly string producers, cache;
    readonly WebApplication server;
    /// <summary>
    /// Captured before any test changes it, so Dispose can put it back.
    /// </summary>
    readonly CultureInfo culture = CultureInfo.CurrentCulture;

    public GimsStats2Tests()
    {
        producers = Path.Combine(dir, "producers.csv");
        cache = Path.Combine(dir, "stats.xml");
        // Overall: ALICE 515, BOB O'NEIL 321, CAROL 102; TF: BOB, ALICE, CAROL; LLD: CAROL, ALICE, BOB.
        File.WriteAllLines(producers, new[] {
            "Alice,http://alice.example/,10,500,5",
            "Bob O'Neil,,300,20,1",
            "Carol,,1,1,100",
        });
        // Port 0 lets the OS choose a free port, and server.Urls then reports the bound address
        // used for the proxy.
        server = ReportServer.Start(producers, "http://127.0.0.1:0");
        WebRequest.DefaultWebProxy = new WebProxy(server.Urls.First());
    }

    public void Dispose()
    {
        server.StopAsync().Wait();
        CultureInfo.CurrentCulture = culture;
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// The mode is passed as int because the enum sits in an internal class and cannot appear in
    /// this public method's signature.
    /// </summary>
    [Theory]
    [InlineData((int)Globals.GIMPS_STATS_MODES._PRIMENET, 1, 515.0, 2, 321.0)]
    [InlineData((int)Globals.GIMPS_STATS_MODES._FACTORING, 2, 10.0, 1, 300.0)]
    [InlineData((int)Globals.GIMPS_STATS_MODES._PRIME95_ONLY, 2, 5.0, 3, 1.0)]
    public void NameLookupGivesTheRowOfTheModesReport(int mode,
        int aliceRank, double aliceCredit, int bobRank, double bobCredit)
    {
        // The page's credits use a dot whatever the caller's culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // PRIMENET ranks by tf+ll+dc (Alice 515, Bob 321), FACTORING by tf (Bob 300, Alice 10),
        // and PRIME95_ONLY by dc (Carol 100, Alice 5, Bob 1).
        var stats = new GimsStats2(60, (Globals.GIMPS_STATS_MODES)mode, cache);

        var alice = Assert.Single(stats.GetPersonsByName("alice"));
        // A lower-case query finds the row, and the stored name is upper-case.
        Assert.Equal((aliceRank, "ALICE", aliceCredit), ((int)alice["rank"], (string)alice["person"], (double)alice["credit"]));
        var bob = Assert.Single(stats.GetPersonsByName("bob o'neil"));
        Assert.Equal((bobRank, "BOB O'NEIL", bobCredit), ((int)bob["rank"], (string)bob["person"], (double)bob["credit"]));
        Assert.Empty(stats.GetPersonsByName("Dave"));
    }

    [Fact]
    public void RankRangeIsInclusiveAndSortedByRank()
    {
        // A range asked for first loads the report itself.
        Assert.Equal("ALICE", Assert.Single(new GimsStats2(60, Globals.GIMPS_STATS_MODES._PRIMENET, cache).GetPersonsByRankRange(1, 1))["person"]);
        // Here a name lookup loads the report first, and the range is then served from that table.
        var stats = new GimsStats2(60, Globals.GIMPS_STATS_MODES._PRIMENET, cache);
        stats.GetPersonsByName("Alice");

        Assert.Equal(new[] { "BOB O'NEIL", "CAROL" }, stats.GetPersonsByRankRange(2, 3).Select(r => (string)r["person"]));
        // Reversed bounds give an empty result rather than an error.
        Assert.Empty(stats.GetPersonsByRankRange(3, 2));
    }

    [Fact]
    public void CacheFileAnswersWithinTheTimeoutAndIsFetchedAgainAfterIt()
    {
        new GimsStats2(60, Globals.GIMPS_STATS_MODES._FACTORING, cache).GetPersonsByName("Alice");
        Assert.True(File.Exists(cache));
        // A refetch would now report Alice's TF credit as 700.
        File.WriteAllText(producers, "Alice,,700,0,0\n");

        var cached = new GimsStats2(60, Globals.GIMPS_STATS_MODES._FACTORING, cache);
        // Still 10, so a cache file under 60 minutes old answers without fetching.
        Assert.Equal(10.0, cached.GetPersonsByName("Alice")[0]["credit"]);
        Assert.Equal(File.GetLastWriteTime(cache), cached.GetCacheReloadTime);

        // 61 minutes exceeds the 60-minute timeout, forcing a new fetch.
        File.SetLastWriteTime(cache, DateTime.Now.AddMinutes(-61));
        var stale = new GimsStats2(60, Globals.GIMPS_STATS_MODES._FACTORING, cache);
        Assert.Equal(700.0, stale.GetPersonsByName("Alice")[0]["credit"]);
        Assert.True(stale.GetCacheReloadTime > DateTime.Now.AddMinutes(-1));
    }

    [Fact]
    public void UnreadableFreshCacheFileIsDeletedAndTheLookupThrows()
    {
        // The file is fresh but holds no loadable table.
        File.WriteAllText(cache, "not a cached table");
        var stats = new GimsStats2(60, Globals.GIMPS_STATS_MODES._PRIMENET, cache);

        var error = Assert.ThrowsAny<Exception>(() => stats.GetPersonsByName("Alice"));
        Assert.Contains(cache, error.Message);
        Assert.False(File.Exists(cache));
    }
}
