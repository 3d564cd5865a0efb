// Stand-in for the GIMPS top-500 report pages, which can't be reached here. It serves
// /report_top_500/ (producers ranked by tf+ll+dc), /report_top_500_TF/ (by tf) and
// /report_top_500_LLD/ (by dc) from a CSV file of producers, `name,homepage,tf,ll,dc`, read anew
// on each request. Each page holds its ranking in one <pre> block. Callers reach it by setting
// their HTTP proxy to it; a request's absolute http://www.mersenne.org/... address is routed by
// its path.
using System.Globalization;
using System.Reflection;
using System.Text;

public static class ReportServer
{
    public static void Main(string[] args)
    {
        var config = new ConfigurationBuilder().AddCommandLine(args).Build();
        string shipped = typeof(ReportServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "ProducersFile").Value!;
        Start(config["producers"] ?? shipped, config["urls"] ?? "http://127.0.0.1:5080").WaitForShutdown();
    }

    /// <summary>Builds and starts the server for a producers file on an address; app.Urls tells the bound one.</summary>
    public static WebApplication Start(string producersFile, string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.MapGet("/report_top_500/", () =>
            Page(producersFile, "Top producers for the last year.", p => p.Tf + p.Ll + p.Dc));
        app.MapGet("/report_top_500_TF/", () =>
            Page(producersFile, "Top trial factoring producers for the last year.", p => p.Tf));
        app.MapGet("/report_top_500_LLD/", () =>
            Page(producersFile, "Top double checking primality tests producers for the last year.", p => p.Dc));
        app.Start();
        return app;
    }

    record Producer(string Name, string Homepage, double Tf, double Ll, double Dc);

    static IResult Page(string producersFile, string title, Func<Producer, double> credit)
    {
        var producers = File.ReadAllLines(producersFile)
            .Where(line => line.Trim().Length > 0)
            .Select(line => line.Split(','))
            .Select(f => new Producer(f[0].Trim(), f[1].Trim(), Parse(f[2]), Parse(f[3]), Parse(f[4])));
        var ranked = producers.Where(p => credit(p) > 0).OrderByDescending(credit).Take(500);

        var html = new StringBuilder("<html><head><title>GIMPS top producers</title></head><body>\n");
        html.Append("<pre>").Append(title).Append('\n');
        html.Append("Rank Member name   GHz-days credit |\n");
        int rank = 0;
        foreach (var p in ranked)
        {
            string name = p.Homepage.Length > 0 ? "<a href=\"" + p.Homepage + "\">" + p.Name + "</a>" : p.Name;
            html.Append(++rank).Append(' ').Append(name).Append("   ")
                .Append(credit(p).ToString("F3", CultureInfo.InvariantCulture)).Append(" |\n");
        }
        html.Append("</pre>\n</body></html>\n");
        return Results.Content(html.ToString(), "text/html; charset=utf-8");
    }

    static double Parse(string value) => double.Parse(value, CultureInfo.InvariantCulture);
}
