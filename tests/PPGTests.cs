/*
 * Runs the processor over the ppgclient workspace with its ppg database, and checks the import
 * queue, the quotes sent, repeated order syncs and stored price updates. Each test builds a fresh
 * workspace with withDatabases, may add queue rows or repeat a run, and then reads tables through
 * select and JSON results through json.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace PCGeneric.Tests
{
    public class PPGTests
    {
        [Fact]
        public void atMostFiveQueuedQuotesAreMarkedAndTheValidOnesSent()
        {
            using (var workspace = Workspace.withDatabases("ppgclient", "ppg"))
            {
                // Adds four queued quotes, one of them (2005) already at isImported 2, on top of
                // the example's own queue.
                workspace.select("ppg/Partscheck.mdb", "INSERT INTO PartsCheckQueue VALUES (2004, 0), (2005, 2), (2006, 0), (2007, 0)");

                workspace.run();

                // After one run every queue row except 2007 has isImported 1, including 2005 which
                // started at 2.
                Assert.Equal("2007 0", string.Join(" ", workspace.select("ppg/Partscheck.mdb", "SELECT * FROM PartsCheckQueue WHERE isImported <> 1").Single().Values));
                var first = workspace.json("partscheck/ppgclient/imports/1.json");
                var second = workspace.json("partscheck/ppgclient/imports/2.json");
                // Only two imports are written although more queue rows were marked, so a marked
                // quote does not always produce an import.
                Assert.Null(workspace.json("partscheck/ppgclient/imports/3.json"));
                Assert.StartsWith("PPG BM|v", (string)first["header"]["localAppVersion"]);
                // The second import's version ends in "|auto", where the first begins with "PPG
                // BM|v".
                Assert.EndsWith("|auto", (string)second["header"]["localAppVersion"]);
                Assert.Equal("JOHN SMITH", (string)first["header"]["EstimatorName"]);
                Assert.Equal(new[] { "FRONT BAR 92272001 520", "GRILLE 92272002 180" }, first["lines"].Select(line => line["Description"] + " " + line["PartNR"] + " " + line["TradePrice"]));
                Assert.Single(first["images"]);
            }
        }

        [Fact]
        public void anOrderSyncedTwiceLeavesOneHeaderAndItsItems()
        {
            using (var workspace = Workspace.withDatabases("ppgclient", "ppg"))
            {
                workspace.run();
                // The first run moves 2001.json into synced. Copying it back makes the second run
                // sync the same order again.
                File.Copy("partscheck/ppgclient/orders/synced/2001.json", "partscheck/ppgclient/orders/2001.json");
                workspace.run();

                // Single requires that the repeated sync leaves one header row for PO 601.
                Assert.Equal("601 2001 2001-1 Example Smash Repairs", string.Join(" ", workspace.select("ppg/Partscheck.mdb", "SELECT poID_PK, quoteNr, poNumber, clientName FROM PartsCheckPO").Single().Values));
                var items = workspace.select("ppg/Partscheck.mdb", "SELECT poItemID, poQty_Ordered, poQty_Received, supplierInvNr FROM PartsCheckPO_Item ORDER BY poItemID");
                // Item 6011 is ordered and not received, with an empty invoice number. Item 6012
                // is received, with invoice GM-55.
                Assert.Equal(new[] { "6011 1 0 ", "6012 1 1 GM-55" }, items.Select(row => string.Join(" ", row.Values)));
                // The copied order file is moved away again by the second run.
                Assert.False(File.Exists("partscheck/ppgclient/orders/2001.json"));
            }
        }

        [Fact]
        public void priceUpdatesOfOneDraftAreAllKeptAndNewLineNumbersSent()
        {
            using (var workspace = Workspace.withDatabases("ppgclient", "ppg"))
            {
                workspace.run();

                var updates = workspace.select("ppg/Partscheck.mdb", "SELECT draftItemID_fPK, insListPrice, LineNo FROM PartsCheckPriceUpdate ORDER BY draftItemID_fPK");
                // Both updates of the draft are kept, as rows 9201 and 9203 with their list prices
                // and line numbers.
                Assert.Equal(new[] { "9201 505 1", "9203 175 3" }, updates.Select(row => string.Join(" ", row.Values)));
                // The new line's number is sent in newlines.json, and the PartsCheckNewItemLineNo
                // table stays empty.
                Assert.Empty(workspace.select("ppg/Partscheck.mdb", "SELECT * FROM PartsCheckNewItemLineNo"));
                Assert.Equal("{\"draftItemId\":\"9301\",\"lineNo\":\"4\"}", workspace.json("partscheck/ppgclient/newlines.json").Single().ToString(Newtonsoft.Json.Formatting.None));
            }
        }
    }
}
