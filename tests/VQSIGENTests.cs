/*
 * Runs the processor over the vqsclient workspace against a Firebird database created per test and
 * filled from the vqs schema and example data scripts. The constructor builds the database and
 * points the client's ConfigPath at it, and Dispose drops it. xUnit creates a new instance for
 * each test, so every test gets its own database. items reads QUOTE_ITEM rows as space-joined
 * strings for comparison.
 */
using System;
using System.IO;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;
using Xunit;

namespace PCGeneric.Tests
{
    /// <summary>
    /// On the Firebird server that stubs/firebird.sh brings up.
    /// </summary>
    public class VQSIGENTests : IDisposable
    {
        private const string password = "<firebird-password>";
        /// <summary>
        /// A new GUID per instance keeps each test's database file separate.
        /// </summary>
        private readonly string database = "/tmp/pcgeneric-vqs-" + Guid.NewGuid().ToString("N") + ".fdb";
        private readonly Workspace workspace = new Workspace("vqsclient");

        public VQSIGENTests()
        {
            FbConnection.CreateDatabase(connectionString());
            using (var connection = new FbConnection(connectionString()))
            {
                connection.Open();
                // The schema script runs before the data script, whose rows depend on its tables.
                foreach (string file in new[] { "stubs/schema/vqs.sql", "stubs/example/vqs/data.sql" })
                {
                    var script = new FbScript(File.ReadAllText(Path.Combine(Workspace.repository(), file)));
                    script.Parse();
                    var batch = new FbBatchExecution(connection);
                    batch.AppendSqlStatements(script);
                    batch.Execute();
                }
            }

            var config = workspace.json("partscheck/vqsclient/config.json");
            // ConfigPath is set to the database file, so the run reads and writes this test's
            // database.
            config["ConfigPath"] = database;
            workspace.writeJson("partscheck/vqsclient/config.json", config);
        }

        private string connectionString()
        {
            return new FbConnectionStringBuilder { DataSource = "localhost", Database = database, UserID = "SYSDBA", Password = password }.ToString();
        }

        /// <summary>
        /// Registers the "test" connection on every call and puts the caller's filter straight into
        /// the WHERE clause. Rows come back ordered by QUI_ID.
        /// </summary>
        private string[] items(string where)
        {
            EVVOVANLib.Database.add("test", new EVVOVANDatabase.FireBirdDatabase(database, "SYSDBA", password));
            return EVVOVANLib.Database.select("test", "SELECT QUI_ID, QUI_QUB_ID, QUI_NUMBER, QUI_DESCRIPTION, QUI_SIDE, QUI_NUM_UNIT, QUI_UNIT_LIST, QUI_UNIT_TRADE, QUI_NETT_AMOUNT, QUI_PART_NUMBER, QUI_PTT_ID, QUI_ORS_ID FROM QUOTE_ITEM WHERE " + where + " ORDER BY QUI_ID")
                .Select(row => string.Join(" ", row.Values)).ToArray();
        }

        [Fact]
        public void activeQuotesAreSentWithSidedPartLinesAndTheirImages()
        {
            // quote 4002 has no images folder
            workspace.run();

            Assert.Empty(workspace.json("partscheck/vqsclient/quotes.json"));
            Assert.Null(workspace.json("partscheck/vqsclient/imports/3.json"));
            var import = workspace.json("partscheck/vqsclient/imports/1.json");
            var header = import["header"];
            // Only the first nine characters of localAppVersion ("VQSIGEN|v") are compared. Quote
            // numbers keep their leading zeros, as in "0004001".
            Assert.Equal("VQSIGEN|v 0004001 GINA OWNER PAT ASSESSOR SUBARU IMPREZA G5 SEDAN BLUE CVT 6 2019",
                string.Join(" ", new[] { "localAppVersion", "QuoteNo", "CustName", "EstimatorName", "VehMake", "VehModel", "VehSeries", "VehBodyStyle", "VehColour", "VehTransmission", "VehMonth", "VehYear" }
                    .Select(field => field == "localAppVersion" ? ((string)header[field]).Substring(0, 9) : (string)header[field])));
            Assert.Equal(new[] { "FRONT BUMPER", "L/H HEADLAMP" }, import["lines"].Select(line => (string)line["Description"]));
            Assert.Equal(2, import["images"].Count());
            Assert.Equal("0004002", (string)workspace.json("partscheck/vqsclient/imports/2.json")["header"]["QuoteNo"]);
        }

        [Fact]
        public void priceUpdatesSetLinesAndAddNewOnesAndAQuoteWithoutOneBodyIsLeft()
        {
            var updates = workspace.json("partscheck/vqsclient/priceupdates.json");
            var other = updates[0].DeepClone();
            // The copy of the first update names quote 0004003, which the assertions below expect
            // to be left alone.
            other["quoteNr"] = "0004003";
            ((Newtonsoft.Json.Linq.JArray)updates).Add(other);
            // the quote number as the quote list holds it, and a price written with a thousands separator
            updates[0]["quoteNr"] = "4001";
            updates[0]["insListPrice"] = "1,705";
            workspace.writeJson("partscheck/vqsclient/priceupdates.json", updates);

            workspace.run();

            // QUI_ID 2 takes list 1705 from "1,705". The added QUI_ID 5 becomes item 4, quantity
            // 2, unit list 85.5, with nett 171, which is 2 × 85.5.
            Assert.Equal(new[] { "2 1 2 HEADLAMP R 1 1705 560 1705 84002FL011 1 ", "5 1 4 BUMPER BRACKET L 2 85.5 60 171 57707FL010 2 1" }, items("QUI_ID IN (2, 5)"));
            // The reported lineNo, 4, is the QUI_NUMBER given to the added item.
            Assert.Equal("{\"draftItemId\":\"9502\",\"lineNo\":\"4\"}", workspace.json("partscheck/vqsclient/newlines.json").Single().ToString(Newtonsoft.Json.Formatting.None));
            // The update for 0004003 is logged as matching multiple quote lines. Quote body 2
            // still has a single item afterwards.
            Assert.Contains("Found Multiple Quote lines for update (0)", File.ReadAllText("PCGeneric.log"));
            Assert.Single(items("QUI_QUB_ID = 2"));
        }

        public void Dispose()
        {
            workspace.Dispose();
            // Pools are cleared first so that no pooled connection is still attached when the
            // database is dropped.
            FbConnection.ClearAllPools();
            FbConnection.DropDatabase(connectionString());
        }
    }
}
