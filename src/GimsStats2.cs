/*
 * Keeps a table of rank, person and credit rows taken from a ranking report web page, and answers
 * lookups by person or by rank range. Each public query first calls CheckCacheAge. Once the
 * in-memory copy is older than the timeout, it picks the report address for the mode and calls
 * LoadGimpsData. That method reads the XML cache file if the file is still fresh. Otherwise it
 * downloads the page with FetchHTMLFromURI, builds columns with InitStatsTable, fills rows with
 * ParseHTMLintoStructuredTable and writes the table back to the cache file. The table and
 * LastCacheReloadTime are shared state replaced on every load.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Data;
using System.Globalization;

namespace MISFIT
{
    class GimsStats2
    {
        /// <summary>
        /// A new DataTable is created on every load, and the field stays null until the first query
        /// makes CheckCacheAge load data.
        /// </summary>
        private DataTable table;
        private int cacheTimeOutMins;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first CheckCacheAge call always finds the copy
        /// expired. After a download it is set to now; after a cache read it is the file's write
        /// time, so a file written 20 minutes ago with a 30-minute timeout expires from memory 10
        /// minutes later.
        /// </summary>
        private DateTime LastCacheReloadTime;
        /// <summary>
        /// The mode selects both the report page to fetch and the heading the parser searches for.
        /// </summary>
        private int stats_mode = -1;
        private string CACHE_FILE = string.Empty; 

        public GimsStats2(int CacheTimeOutMins, Globals.GIMPS_STATS_MODES STATS_MODE, string CacheFile)
        {

            this.cacheTimeOutMins = CacheTimeOutMins;
            this.stats_mode = (int)STATS_MODE;
            this.CACHE_FILE = CacheFile;
        }

        public DateTime GetCacheReloadTime
        {
            get {
                return LastCacheReloadTime;
            }
        }

        private void LoadGimpsData(string URI)
        {

            table = new DataTable("StatsTable");
            // A fixed old date stands for "no cache file", so the comparison below always takes
            // the download path when the file is absent.
            DateTime cacheFileTime = new DateTime(2000, 1, 1);
            if (File.Exists(CACHE_FILE))
            {
                // This is the file's expiry time, not its write time: written at 10:00 with a
                // 30-minute timeout gives 10:30, so at 10:20 the file is read and at 10:31 the
                // page is fetched again.
                cacheFileTime = File.GetLastWriteTime(CACHE_FILE).AddMinutes(cacheTimeOutMins);
            }
 
            if (cacheFileTime < DateTime.Now)
            {
                StringBuilder html = this.FetchHTMLFromURI(URI);
                // Columns must exist before parsing because the parser fills rows by column name.
                InitStatsTable();
                ParseHTMLintoStructuredTable(html, ref table);
                // Writing the schema along with the data lets the read branch rebuild the columns
                // on a bare table without calling InitStatsTable.
                table.WriteXml(CACHE_FILE, XmlWriteMode.WriteSchema);
                LastCacheReloadTime = DateTime.Now;
            }
            else
            {
                try
                {
                    LastCacheReloadTime = File.GetLastWriteTime(CACHE_FILE);
                    // The table is new and empty here, so ReadXml takes its column definitions
                    // from the schema written by the download branch.
                    table.ReadXml(CACHE_FILE);
                }
                catch
                {
                    // With the file gone, the next load finds no cache and downloads.
                    File.Delete(CACHE_FILE);
                    throw new Exception(CACHE_FILE + " was invalid... and had been deleted");
                }      
            }
        
        }

        private void CheckCacheAge()
        {
            // This checks the age of the in-memory copy. LoadGimpsData then decides separately
            // whether the file is fresh enough to read instead of downloading.
            if (this.LastCacheReloadTime.AddMinutes(this.cacheTimeOutMins) < DateTime.Now)
            {
                switch (this.stats_mode)
                {
                    case (int)Globals.GIMPS_STATS_MODES._PRIMENET:
                        LoadGimpsData("http://www.mersenne.org/report_top_500/");
                        break;
                    case (int)Globals.GIMPS_STATS_MODES._FACTORING:
                        LoadGimpsData("http://www.mersenne.org/report_top_500_TF/");
                        break;
                    case (int)Globals.GIMPS_STATS_MODES._PRIME95_ONLY:
                        LoadGimpsData("http://www.mersenne.org/report_top_500_LLD/");
                        break;
                }
            }
        }
       
        public DataRow [] GetPersonsByName(string PersonToFind)
        {
            CheckCacheAge();
            
            DataRow[] foundRows;
             
            // Doubling single quotes keeps a name such as O'Brien literal inside the filter
            // (Person = 'O''Brien'), and null becomes an empty name. Stored names are upper case
            // because the parser uppercases the page, and Select compares strings using the
            // table's CaseSensitive setting, which is false by default.
            string filterStr = "Person = '" + (PersonToFind ?? string.Empty).Replace("'", "''") + "'";
   

            foundRows = table.Select(filterStr); 

            return foundRows;
        }

        /// <summary>
        /// Like GetPersonsByName this checks the cache age first, so the table is loaded or
        /// reloaded as needed.
        /// </summary>
        public DataRow[] GetPersonsByRankRange(int rankBegin, int rankEnd)
        {
            CheckCacheAge();

            DataRow[] foundRows; 
            string filterStr;

            // For example, rankBegin 1 and rankEnd 10 give "rank >=1 and rank <=10", with both
            // ends inclusive; a begin above the end selects nothing.
            filterStr = "rank >=" + rankBegin + " and rank <=" + rankEnd;

            string sortStr;
            // Returns the matching rows in ascending rank order.
            sortStr="rank";
 
            foundRows = this.table.Select(filterStr, sortStr);

    
            return foundRows;
        }


        private bool ParseHTMLintoStructuredTable(StringBuilder html, ref DataTable table)
        {

            string tableHTML = null;

            int posBeginHTMLtable=0, posEndHTMLtable=0;
            int tableHTMLLength=0;
            string searchBeginString=string.Empty;

            // Each mode's page opens its ranking block with a different heading inside a pre
            // element.
            switch (stats_mode)
	        {
                case (int)Globals.GIMPS_STATS_MODES._PRIMENET:
                    searchBeginString="<pre>Top producers";
                    break;
                case (int)Globals.GIMPS_STATS_MODES._FACTORING:
                    searchBeginString="<pre>Top trial factoring producers for the last year.";
                    break;
                case (int)Globals.GIMPS_STATS_MODES._PRIME95_ONLY:
                    searchBeginString="<pre>Top double checking primality tests producers for the last year.";
                    break;
        	}

            posBeginHTMLtable = html.ToString().IndexOf(searchBeginString);
            // The search starts at the heading, so the first closing pre tag after it ends the
            // block.
            posEndHTMLtable   = html.ToString().IndexOf("</pre>", posBeginHTMLtable);
            tableHTMLLength   = posEndHTMLtable - posBeginHTMLtable;

            // we need to make everything upcase to get proper tokens since some folks have screwy html

            tableHTML = html.ToString().Substring(posBeginHTMLtable, tableHTMLLength).ToUpper();

            using (StringReader tr = new StringReader(tableHTML))
            {
                string line;
                // Heading lines and other lines whose first word is not an integer are skipped by
                // the rank test below.
                while ((line = tr.ReadLine()) != null)
                {
                    string LineCopyTotal;
                    LineCopyTotal = line.Trim();

                    // split the line at spaces

                    string[] words = LineCopyTotal.Split(' ');

                    //   Array:

                    //   [0] rank
                    //   [1] person ... might have blank array depending on user name

                    int rank=0;
                    string rank_str = string.Empty;
                    string user_str = string.Empty;
                    string credit_str = string.Empty;

                    // Holds the space-separated tokens after the name; only the first token is
                    // kept as the credit.
                    string [] creditWords;

                    // only process the row if it has a valid rank


                    if (int.TryParse(words[0], out rank))
                    {

                        // truncate at pipe

                        LineCopyTotal = LineCopyTotal.Substring(0, LineCopyTotal.IndexOf("|"));
               
                        // grab rank...

                        rank_str = words[0];

                        // we have a valid row we can process...

                        if (LineCopyTotal.Contains("<A HREF"))
                        {

                            // With an anchor, the name is the link text. In "12 <A
                            // HREF=...>BOB</A> 345.6 ...", segment is the first '>' (the end of
                            // the opening tag) and the name is the text up to the first closing
                            // anchor tag.
                            int segment, segment_end;
                            
                            // it has at least one anchor, split between username and findings

                            // find the first in line

                            segment = LineCopyTotal.IndexOf('>');
                            segment_end = LineCopyTotal.IndexOf("</A>");
                            // Without the increment, the name would start with '>'.
                            segment++; // we want it to skip the '>' character for this spot

                            // grab segment 
                            user_str = LineCopyTotal.Substring(segment, segment_end - segment);

                            // grab ghz credits


                            credit_str = LineCopyTotal.Substring(segment_end + 4);
                            // Adding 4 skips the four characters of "</A>", so the credit is the
                            // first token after the link, here 345.6.
                            credit_str = credit_str.Trim();
                            creditWords = credit_str.Split(' ');
                            credit_str = creditWords[0].Trim();

                            user_str = user_str.Trim();
                         
                        }
                        else
                        {
                            // no anchors
                            int slicepos, segment_end;
                             
                            // can only do it the sloppy way

                            slicepos = rank_str.Length + 1; // skip rank but skip the space too for ghz dates

                            // Without an anchor, the name ends at the first run of three spaces,
                            // so a name with single inner spaces stays whole. In "12 BOB SMITH
                            // 345.6 ...", slicepos is 3 ("12" plus its space), segment_end falls
                            // right after SMITH, and user_str becomes "BOB SMITH".
                            segment_end = LineCopyTotal.IndexOf("   ");

                            // grab segment
                            user_str = LineCopyTotal.Substring(slicepos, segment_end - slicepos);

                            // grab ghz credits

                            credit_str = LineCopyTotal.Substring(segment_end + 1);
                            // The text after the first of those spaces, once trimmed, starts with
                            // the credit, so its first token gives 345.6.
                            credit_str = credit_str.Trim();
                            creditWords = credit_str.Split(' ');
                            credit_str = creditWords[0].Trim();

                            user_str = user_str.Trim();
                          
                        }

                        // record to our new table

                        DataRow newRow;
                        newRow = table.NewRow();
                        newRow["rank"] = rank;
                        newRow["person"] = user_str;
                        newRow["credit"] = Convert.ToDouble(credit_str, CultureInfo.InvariantCulture);
                        // The id column is left unset here and is filled by its auto-increment.
                        table.Rows.Add(newRow);
                    }
                }
            }
            return false;
        }

        private StringBuilder FetchHTMLFromURI(string URI)
        {
            using WebClient webClient = new WebClient();
            StringBuilder html = new StringBuilder();
            webClient.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)");

            using Stream strm = webClient.OpenRead(URI);
            using StreamReader sr = new StreamReader(strm);
            // The whole response is read into one string before any parsing starts.
            html.Append(sr.ReadToEnd());
            strm.Close();
            sr.Close();

            return html;
        }


        private void InitStatsTable()
        {
            // Declare DataColumn variable.
            DataColumn column;

            // Create new DataColumn, set DataType,                           // ColumnName and add to DataTable.    

            column = new DataColumn();
            // The id starts at 0 and steps by 1, and it is unique and read-only, so each added row
            // is numbered without the parser setting it.
            column.DataType = System.Type.GetType("System.Int32");
            column.ColumnName = "id";
            column.Caption="id";
            column.ReadOnly = true;
            column.Unique = true;
            column.AutoIncrement=true;
            column.AutoIncrementSeed=0;
            column.AutoIncrementStep=1;
            // Add the Column to the DataColumnCollection.

            table.Columns.Add(column);

            // Create second column.
            column = new DataColumn();
            column.DataType = System.Type.GetType("System.Int32");
            column.ColumnName = "rank";
            column.Caption = "Rank";
            column.ReadOnly = true;
            // Rank is not unique, so tied ranks can appear on several rows.
            column.Unique = false;
            // Add the column to the table.
            table.Columns.Add(column);

            // Create third column.

            column = new DataColumn();
            column.DataType = System.Type.GetType("System.String");
            column.ColumnName = "person";
            column.AutoIncrement = false;
            column.Caption = "Person";
            column.ReadOnly = false;
            column.Unique = false;
            // Add the column to the table.
            table.Columns.Add(column);

            column = new DataColumn();
            // A double holds the fractional credit values parsed from the page.
            column.DataType = System.Type.GetType("System.Double");
            column.ColumnName = "credit";
            column.AutoIncrement = false;
            column.Caption = "Ghz Days Credit";
            column.ReadOnly = false;
            column.Unique = false;
            // Add the column to the table.
            table.Columns.Add(column);


            // Make the ID column the primary key column.

            DataColumn[] PrimaryKeyColumns = new DataColumn[1];
            PrimaryKeyColumns[0] = table.Columns["id"];
            // Keying on id keeps rows distinct even when a rank or a name repeats.
            table.PrimaryKey = PrimaryKeyColumns;



        }

    }
}
