using System.IO;
using System.Linq;
using Xunit;

namespace PCGeneric.Tests
{
    public class PPGTests
    {
        private static Workspace ppg()
        {
            var workspace = new Workspace("ppgclient");
            workspace.script("stubs/schema/ppg.sql");
            workspace.script("stubs/example/ppg/data.sql");
            return workspace;
        }

        [Fact]
        public void atMostFiveQueuedQuotesAreMarkedAndTheValidOnesSent()
        {
            using (var workspace = ppg())
            {
                workspace.select("ppg/Partscheck.mdb", "INSERT INTO PartsCheckQueue VALUES (2004, 0), (2005, 2), (2006, 0), (2007, 0)");

                workspace.run();

                Assert.Equal("2007 0", string.Join(" ", workspace.select("ppg/Partscheck.mdb", "SELECT * FROM PartsCheckQueue WHERE isImported <> 1").Single().Values));
                var first = workspace.json("partscheck/ppgclient/imports/1.json");
                var second = workspace.json("partscheck/ppgclient/imports/2.json");
                Assert.Null(workspace.json("partscheck/ppgclient/imports/3.json"));
                Assert.StartsWith("PPG BM|v", (string)first["header"]["localAppVersion"]);
                Assert.EndsWith("|auto", (string)second["header"]["localAppVersion"]);
                Assert.Equal("JOHN SMITH", (string)first["header"]["EstimatorName"]);
                Assert.Equal(new[] { "FRONT BAR", "GRILLE" }, first["lines"].Select(line => (string)line["Description"]));
                Assert.Single(first["images"]);
            }
        }

        [Fact]
        public void anOrderSyncedTwiceLeavesOneHeaderAndItsItems()
        {
            using (var workspace = ppg())
            {
                workspace.run();
                File.Copy("partscheck/ppgclient/orders/synced/2001.json", "partscheck/ppgclient/orders/2001.json");
                workspace.run();

                Assert.Equal("601 2001 2001-1 Example Smash Repairs", string.Join(" ", workspace.select("ppg/Partscheck.mdb", "SELECT poID_PK, quoteNr, poNumber, clientName FROM PartsCheckPO").Single().Values));
                var items = workspace.select("ppg/Partscheck.mdb", "SELECT poItemID, poQty_Ordered, poQty_Received, supplierInvNr FROM PartsCheckPO_Item ORDER BY poItemID");
                Assert.Equal(new[] { "6011 1 0 ", "6012 1 1 GM-55" }, items.Select(row => string.Join(" ", row.Values)));
                Assert.False(File.Exists("partscheck/ppgclient/orders/2001.json"));
            }
        }

        [Fact]
        public void priceUpdatesOfOneDraftAreAllKeptAndNewLineNumbersSent()
        {
            using (var workspace = ppg())
            {
                workspace.run();

                var updates = workspace.select("ppg/Partscheck.mdb", "SELECT draftItemID_fPK, insListPrice, LineNo FROM PartsCheckPriceUpdate ORDER BY draftItemID_fPK");
                Assert.Equal(new[] { "9201 505 1", "9203 175 3" }, updates.Select(row => string.Join(" ", row.Values)));
                Assert.Empty(workspace.select("ppg/Partscheck.mdb", "SELECT * FROM PartsCheckNewItemLineNo"));
                Assert.Equal("{\"draftItemId\":\"9301\",\"lineNo\":\"4\"}", workspace.json("partscheck/ppgclient/newlines.json").Single().ToString(Newtonsoft.Json.Formatting.None));
            }
        }
    }

    public class O4BTests
    {
        private static Workspace o4b()
        {
            var workspace = new Workspace("o4bclient");
            workspace.script("stubs/schema/o4b.sql");
            workspace.script("stubs/example/o4b/data.sql");
            return workspace;
        }

        [Fact]
        public void listedQuotesAreSentWithNewLinesNumberedAfterTheHighest()
        {
            using (var workspace = o4b())
            {
                workspace.run();

                Assert.Empty(workspace.json("partscheck/o4bclient/quotes.json"));
                Assert.Null(workspace.json("partscheck/o4bclient/imports/3.json"));
                var import = workspace.json("partscheck/o4bclient/imports/1.json");
                Assert.Equal("O4B|v Q3001 04 K JONES", ((string)import["header"]["localAppVersion"]).Substring(0, 5) + " " + import["header"]["QuoteNo"] + " " + import["header"]["VehMonth"] + " " + import["header"]["EstimatorName"]);
                Assert.Equal(new[] { "1 FRONT BUMPER", "2 L/H HEADLAMP", "5 CLIPS" }, import["lines"].Select(line => line["LineNo"] + " " + line["Description"]));
            }
        }

        [Fact]
        public void anOrderLineBecomesAnIndentOfTheJob()
        {
            using (var workspace = o4b())
            {
                workspace.run();

                var indent = workspace.select("o4b/o4b.mdb", "SELECT JobNo, OrderNo, ItemNo, Qty, Description, Supplier, Cost, List, [Sales Order Number] FROM Indents").Single();
                Assert.Equal("J3001 Q3001-1 2 1 L/H HEADLAMP Nissan Parts 700 890 Q3001", string.Join(" ", indent.Values));
                Assert.True(File.Exists("partscheck/o4bclient/orders/synced/Q3001.json"));
            }
        }

        [Fact]
        public void priceUpdatesChangeOnlyTheirQuotesLineAndAddNewLines()
        {
            using (var workspace = o4b())
            {
                workspace.run();

                var lines = workspace.select("o4b/o4b.mdb", "SELECT [Sales Order Number], ItemNo, PItemNo, Qty, PartType, Description, PartNo, List FROM [Quotation Parts] WHERE PItemNo IN (1, 7) ORDER BY [Sales Order Number], PItemNo");
                Assert.Equal(new[] { "Q3001 1 1 1 OEM FRONT BUMPER 62022-4CE0H 610", "Q3001 5 7 2 AFT BUMPER BRACKET 62256-4CE0A 95", "Q3002 1 1 1 OEM REAR BUMPER BAR 86611-M6001 525" },
                    lines.Select(row => string.Join(" ", row.Values)));
                Assert.Equal("{\"draftItemId\":\"9402\",\"lineNo\":\"7\"}", workspace.json("partscheck/o4bclient/newlines.json").Single().ToString(Newtonsoft.Json.Formatting.None));
            }
        }
    }
}
