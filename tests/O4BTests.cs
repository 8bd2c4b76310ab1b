/*
 * Runs the processor over the o4bclient workspace with its o4b database, and checks quote imports,
 * order lines written as indents, and price updates written into quotation parts. Each test builds
 * a fresh workspace with withDatabases and may rewrite an order file first. It then runs once and
 * reads the results back through json and select.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PCGeneric.Tests
{
    public class O4BTests
    {
        [Fact]
        public void listedQuotesAreSentWithNewLinesNumberedAfterTheHighest()
        {
            using (var workspace = Workspace.withDatabases("o4bclient", "o4b"))
            {
                workspace.run();

                // The quote list is expected empty, with only imports 1 and 2 written.
                Assert.Empty(workspace.json("partscheck/o4bclient/quotes.json"));
                Assert.Null(workspace.json("partscheck/o4bclient/imports/3.json"));
                var import = workspace.json("partscheck/o4bclient/imports/1.json");
                // Substring(0, 5) keeps just the "O4B|v" prefix, so only the version digits may
                // vary.
                Assert.Equal("O4B|v Q3001 04 K JONES", ((string)import["header"]["localAppVersion"]).Substring(0, 5) + " " + import["header"]["QuoteNo"] + " " + import["header"]["VehMonth"] + " " + import["header"]["EstimatorName"]);
                // The line numbers are expected as 1, 2 and 5, so the third line does not get a
                // consecutive 3.
                Assert.Equal(new[] { "1 FRONT BUMPER", "2 L/H HEADLAMP", "5 CLIPS" }, import["lines"].Select(line => line["LineNo"] + " " + line["Description"]));
            }
        }

        [Fact]
        public void anOrderLineBecomesAnIndentOfTheJob()
        {
            using (var workspace = Workspace.withDatabases("o4bclient", "o4b"))
            {
                // before them, a header without lines and a line that the quote doesn't have
                var order = workspace.json("partscheck/o4bclient/orders/Q3001.json");
                // With poID 900, the cloned header has no data lines of its own.
                var header = order["POHeaderLines_V2"][0].DeepClone();
                header["poID"] = "900";
                ((JArray)order["POHeaderLines_V2"]).Insert(0, header);
                var line = order["PODataLines_V2"][0].DeepClone();
                // LineNo 99 matches no line of the quote, so this data line must yield no indent.
                line["LineNo"] = "99";
                ((JArray)order["PODataLines_V2"]).Insert(0, line);
                workspace.writeJson("partscheck/o4bclient/orders/Q3001.json", order);

                workspace.run();

                // Single requires that only the real order line becomes an indent row.
                var indent = workspace.select("o4b/o4b.mdb", "SELECT JobNo, OrderNo, ItemNo, Qty, Description, Supplier, Cost, List, [Sales Order Number] FROM Indents").Single();
                // OrderNo joins the quote number and order number as Q3001-1. Sales Order Number
                // carries the quote number.
                Assert.Equal("J3001 Q3001-1 2 1 L/H HEADLAMP Nissan Parts 700 890 Q3001", string.Join(" ", indent.Values));
                Assert.True(File.Exists("partscheck/o4bclient/orders/synced/Q3001.json"));
            }
        }

        [Fact]
        public void priceUpdatesChangeOnlyTheirQuotesLineAndAddNewLines()
        {
            using (var workspace = Workspace.withDatabases("o4bclient", "o4b"))
            {
                workspace.run();

                // Filtering on PItemNo 1 and 7 picks up the updated line, the added line and the
                // other quote's first line.
                var lines = workspace.select("o4b/o4b.mdb", "SELECT [Sales Order Number], ItemNo, PItemNo, Qty, PartType, Description, PartNo, List FROM [Quotation Parts] WHERE PItemNo IN (1, 7) ORDER BY [Sales Order Number], PItemNo");
                Assert.Equal(new[] { "Q3001 1 1 1 OEM FRONT BUMPER 62022-4CE0H 610", "Q3001 5 7 2 AFT BUMPER BRACKET 62256-4CE0A 95", "Q3002 1 1 1 OEM REAR BUMPER BAR 86611-M6001 525" },
                    lines.Select(row => string.Join(" ", row.Values)));
                // The line number reported for the new draft item is its PItemNo, 7, not its
                // ItemNo.
                Assert.Equal("{\"draftItemId\":\"9402\",\"lineNo\":\"7\"}", workspace.json("partscheck/o4bclient/newlines.json").Single().ToString(Newtonsoft.Json.Formatting.None));
            }
        }
    }
}
