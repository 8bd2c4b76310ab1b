/*
 * Runs the processor over the aqclient workspace and its aq databases, and checks what one run
 * writes back: quote imports, orders synced into the quote lines, part log, job and quote tables,
 * price updates with their new lines and totals, and the status flags reported per draft item.
 * Each test builds a fresh workspace with Workspace.withDatabases and may edit the JSON inputs or
 * database rows first. It then calls run once and reads JSON results through json and table rows
 * through select. The statusFlags helper lets tests match flags without caring which status packet
 * carried them.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PCGeneric.Tests
{
    public class AQTests
    {
        /// <summary>
        /// Flattens every packet's statusAry into strings such as "9001=R", so tests can check
        /// flags with Contains or Subset whatever their grouping or order.
        /// </summary>
        private static string[] statusFlags(Workspace workspace)
        {
            return workspace.json("partscheck/aqclient/statusflags.json").SelectMany(packet => packet["statusAry"]).Select(flag => (string)flag["draftItemID"] + "=" + (string)flag["newStatusFlag"]).ToArray();
        }

        [Fact]
        public void validQuotesAreSentWithTheirPartLinesAndImages()
        {
            using (var workspace = Workspace.withDatabases("aqclient", "aq"))
            {
                // Only 1001 and 1002 are expected to yield imports, as 1.json and 2.json with no
                // 3.json. The other entries ("abc", "9999" and the two upper-case words) must
                // produce nothing, yet still leave the list.
                workspace.writeJson("partscheck/aqclient/quotes.json", new[] { "1001", "abc", "9999", "UPDATE_CONFIG", "SEND_ERROR_REPORT", "1002" });

                workspace.run();

                // Imports are numbered from 1 in send order, so the absence of 3.json shows that
                // exactly two quotes were sent.
                Assert.Empty(workspace.json("partscheck/aqclient/quotes.json"));
                Assert.Null(workspace.json("partscheck/aqclient/imports/3.json"));
                var import = workspace.json("partscheck/aqclient/imports/1.json");
                var header = import["header"];
                // Only the first four characters of localAppVersion are compared ("AQ|v"), so the
                // version digits after the prefix can change without breaking the test.
                Assert.Equal(new[] { "AQ|v", "1001", "03", "2019", "TOYOTA", "COROLLA", "ZR", "HATCH", "ZRE182R", "A OWNER" },
                    new[] { ((string)header["localAppVersion"]).Substring(0, 4), (string)header["QuoteNo"], (string)header["VehMonth"], (string)header["VehYear"], (string)header["VehMake"], (string)header["VehModel"], (string)header["VehSeries"], (string)header["VehBodyStyle"], (string)header["VehModelNo"], (string)header["CustName"] });
                Assert.Equal(new[] { "FRONT BUMPER BAR", "L/H HEADLAMP" }, import["lines"].Select(line => (string)line["Description"]));
                Assert.Equal(2, import["images"].Count());
                Assert.Equal("1002", (string)workspace.json("partscheck/aqclient/imports/2.json")["header"]["QuoteNo"]);
            }
        }

        [Fact]
        public void purchaseOrdersSetTheLinesPartLogInvoicesAndOrderFigures()
        {
            using (var workspace = Workspace.withDatabases("aqclient", "aq"))
            {
                // before 1001's header, one without lines
                var order = workspace.json("partscheck/aqclient/orders/1001.json");
                // The clone keeps every field of the real header except poID, which becomes 700,
                // so the run meets a header with no data lines before 1001's real one and must
                // carry on to it.
                var header = order["POHeaderLines_V2"][0].DeepClone();
                header["poID"] = "700";
                ((JArray)order["POHeaderLines_V2"]).Insert(0, header);
                // The second data line's ordered quantity goes up to 2. The part log row for
                // 1001's order 1 is then expected with OrdQty 2.
                order["PODataLines_V2"][1]["qtyOrdered"] = "2";
                workspace.writeJson("partscheck/aqclient/orders/1001.json", order);
                // 1002's order 1 and its credit, and a credit of 1001's order 1, synced before
                workspace.select("aq/AQPartLog.mdb", "INSERT INTO PartLog (Est_no, OrderNo, TransType, OrdQty, InvTot, sInvNum) VALUES (1002, 1, 'ORD', 1, 700, 'INV-5'), (1002, 1, 'RTN', 1, 0, ''), (1001, 1, 'RTN', 1, 300, 'CR-6')");

                // One run syncs both order files against the part log rows inserted above.
                workspace.run();

                var lines = workspace.select("aq/aqqtet.mdb", "SELECT * FROM qtet ORDER BY LnSeq");
                // received, partly supplied order, credit
                Assert.Equal(new[] { "R", "O", "", "C" }, lines.Take(4).Select(line => line["Part_ord_status"]));
                Assert.Equal(new[] { "1", "300", "INV-9       01122026", "2026-12-01" }, new[] { lines[0]["Part_rec_qty"], lines[0]["Part_trade"], lines[0]["Remarks"], lines[0]["Part_ord_date"] });

                // Sorting on Est_no then TransType puts ORD before RTN within each quote, which
                // the expected order below relies on.
                var partLog = workspace.select("aq/AQPartLog.mdb", "SELECT Est_no, OrderNo, TransType, OrdQty, InvTot, sInvNum FROM PartLog ORDER BY Est_no, TransType");
                // 1001's credit row (300, CR-6) is kept as inserted. 1002's credit row, inserted
                // with InvTot 0 and an empty sInvNum, is expected to end up as 700 and CR-77.
                // 1001's order row is expected with InvTot 1300 and sInvNum "INV-9,".
                Assert.Equal(new[] { "1001 1 ORD 2 1300 INV-9,", "1001 1 RTN 1 300 CR-6", "1002 1 ORD 1 700 INV-5", "1002 1 RTN 1 700 CR-77" }, partLog.Select(row => string.Join(" ", row.Values)));

                // Single requires exactly one JobPart row: invoice INV-9 on job 501 with buy 300,
                // sell 400, dated 2026-12-03.
                var invoice = workspace.select("aq/aqjobet2.mdb", "SELECT * FROM JobPart").Single();
                Assert.Equal(new[] { "1001", "501", "INV-9", "300", "400", "2026-12-03" }, new[] { invoice["Est_no"], invoice["Job_no"], invoice["Invc_no"], invoice["Buy"], invoice["Sell"], invoice["Invd_d"] });

                // Ordering by Est_no puts 1001 at index 0 and 1002 at index 1, each with its
                // supplier, order date and return number.
                var ovd = workspace.select("aq/aqqte.mdb", "SELECT Part_sup, Part_ord_date, Part_return_no FROM ovd ORDER BY Est_no");
                Assert.Equal("Acme Parts 2026-12-01 1", string.Join(" ", ovd[0].Values));
                Assert.Equal("Mazda Parts 2026-12-02 1", string.Join(" ", ovd[1].Values));

                Assert.Subset(statusFlags(workspace).ToHashSet(), new[] { "9001=R", "9002=O", "9004=C" }.ToHashSet());
                // A processed order file is expected to be moved into the synced folder.
                Assert.True(File.Exists("partscheck/aqclient/orders/synced/1001.json"));
                Assert.True(File.Exists("partscheck/aqclient/orders/synced/1002.json"));
            }
        }

        [Fact]
        public void aLineTheUserChangedIsLeftAndReportedAsUserModified()
        {
            using (var workspace = Workspace.withDatabases("aqclient", "aq"))
            {
                workspace.select("aq/aqqtet.mdb", "UPDATE qtet SET Part_ord_status = 'X' WHERE LnSeq IN (1, 5)");
                var order = workspace.json("partscheck/aqclient/orders/1001.json");
                // partDescn holds JSON text, so the flag is changed by string replacement.
                // lastQuotePackageStatusFlag goes from null to "P" on the first order line.
                order["PODataLines_V2"][0]["partDescn"] = order["PODataLines_V2"][0]["partDescn"].ToString().Replace("\"lastQuotePackageStatusFlag\":null", "\"lastQuotePackageStatusFlag\":\"P\"");
                workspace.writeJson("partscheck/aqclient/orders/1001.json", order);
                var updates = workspace.json("partscheck/aqclient/priceupdates.json");
                // The same replacement is made on the second price update, the one whose line is
                // LnSeq 5.
                updates[1]["partDescn"] = updates[1]["partDescn"].ToString().Replace("\"lastQuotePackageStatusFlag\":null", "\"lastQuotePackageStatusFlag\":\"P\"");
                workspace.writeJson("partscheck/aqclient/priceupdates.json", updates);

                workspace.run();

                var lines = workspace.select("aq/aqqtet.mdb", "SELECT Part_ord_status, Part_rec_qty, Part_list FROM qtet WHERE LnSeq IN (1, 5) ORDER BY LnSeq");
                Assert.Equal("X  410", string.Join(" ", lines[0].Values));
                Assert.Equal("X  600", string.Join(" ", lines[1].Values));
                Assert.Contains("9001=USER_MODIFIED", statusFlags(workspace));
                Assert.Contains("9105=USER_MODIFIED", statusFlags(workspace));
            }
        }

        [Fact]
        public void priceUpdatesSetTheLinesAddNewOnesAndRollUpTheTotals()
        {
            using (var workspace = Workspace.withDatabases("aqclient", "aq"))
            {
                workspace.run();

                var lines = workspace.select("aq/aqqtet.mdb", "SELECT LnSeq, Est_no, Part_no, Part_Qty, Part_list, part_unit_list, Part_trade, Tax_code, Part_cc_ln FROM qtet WHERE LnSeq IN (1, 5, 6) ORDER BY LnSeq");
                Assert.Equal("1 1001 52119-0298A 1 410 410 300 L 1", string.Join(" ", lines[0].Values));
                Assert.Equal("5 1002 KD53-52-11X 2 400 350 200 T 2", string.Join(" ", lines[1].Values));
                Assert.Equal("6 1002 KD53-69-12Z 1 150 150 120 L 3", string.Join(" ", lines[2].Values));
                Assert.StartsWith(".C P/Check: MAZ SQ2", workspace.select("aq/aqqtet.mdb", "SELECT Part_Remarks FROM qtet WHERE LnSeq = 5")[0]["Part_Remarks"]);

                // newlines.json reports the added draft item 9106 together with the LnSeq it was
                // given.
                var newLine = (JObject)workspace.json("partscheck/aqclient/newlines.json").Single();
                Assert.Equal("9106 6", (string)newLine["draftItemId"] + " " + (string)newLine["lineNo"]);
                Assert.Subset(statusFlags(workspace).ToHashSet(), new[] { "9101=P", "9105=P", "9106=P" }.ToHashSet());

                var total = workspace.select("aq/aqesttot.mdb", "SELECT EAmt_Parts, EAmt_Tax1, EAmt_Tax2, EAmt_Total FROM QteTotal WHERE EstNo = 1002")[0];
                // The totals show EAmt_Total 1925 as EAmt_Tax1 1750 plus EAmt_Tax2 175, and 175 is
                // a tenth of 1750.
                Assert.Equal("1450 1750 175 1925", string.Join(" ", total.Values));
                // The quote's own amount is expected to carry the same 1925.
                Assert.Equal("1925", workspace.select("aq/aqqte.mdb", "SELECT Est_amt FROM ovd WHERE Est_no = 1002")[0]["Est_amt"]);
            }
        }

        [Fact]
        public void aNewLineOnAQuoteWithoutCCLinesIsTheFirstOne()
        {
            using (var workspace = Workspace.withDatabases("aqclient", "aq"))
            {
                // With no line of quote 1002 marked as a CC line, the new line cannot number its
                // CC line after an existing one.
                workspace.select("aq/aqqtet.mdb", "UPDATE qtet SET Part_CC = 'N', Part_cc_ln = 0 WHERE Est_no = 1002");

                workspace.run();

                // The LnSeq is still 6, after the quote's last line, but the CC line number starts
                // again at 1.
                Assert.Equal("6 1", string.Join(" ", workspace.select("aq/aqqtet.mdb", "SELECT LnSeq, Part_cc_ln FROM qtet WHERE Part_no = 'KD53-69-12Z'").Single().Values));
                Assert.Equal("6", (string)workspace.json("partscheck/aqclient/newlines.json").Single()["lineNo"]);
            }
        }
    }
}
