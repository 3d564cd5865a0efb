// Looks a member up in a GIMPS top-500 report, then lists a rank range:
//   dotnet run --project examples/StatsLookup -- MODE NAME [FIRST LAST]
using System;
using System.Data;
using MISFIT;

Globals.GIMPS_STATS_MODES? mode = args.Length < 2 ? null : args[0] switch
{
    "PRIMENET" => Globals.GIMPS_STATS_MODES._PRIMENET,
    "FACTORING" => Globals.GIMPS_STATS_MODES._FACTORING,
    "PRIME95_ONLY" => Globals.GIMPS_STATS_MODES._PRIME95_ONLY,
    _ => null
};
if (mode == null || (args.Length != 2 && args.Length != 4))
{
    Console.Error.WriteLine("usage: StatsLookup PRIMENET|FACTORING|PRIME95_ONLY NAME [FIRST LAST]");
    return 1;
}

var stats = new GimsStats2(60, mode.Value, args[0] + ".cache.xml");
Print(stats.GetPersonsByName(args[1]));
if (args.Length == 4)
{
    Console.WriteLine("ranks " + args[2] + " to " + args[3] + ":");
    Print(stats.GetPersonsByRankRange(int.Parse(args[2]), int.Parse(args[3])));
}
Console.WriteLine("loaded " + stats.GetCacheReloadTime);
return 0;

static void Print(DataRow[] rows)
{
    foreach (DataRow row in rows)
        Console.WriteLine(row["rank"] + "  " + row["person"] + "  " + row["credit"]);
}
