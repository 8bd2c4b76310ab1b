/*
 * Runs the processor over the qpclient workspace and its qp databases, behind a check that
 * qp/user.ddf has a configured MD5 hash. The qp helper writes that hash into PCGeneric.ini before
 * each test. The tests cover quotes sent with their images, a failing image upload, a changed or
 * missing user.ddf, and price updates.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace PCGeneric.Tests
{
    public class QPTests
    {
        /// <summary>
        /// Appends the hash after withDatabases because the Workspace constructor rewrites
        /// PCGeneric.ini. With no argument the hash is computed from the current file, so the check
        /// passes. Convert.ToHexString gives upper case, hence ToLowerInvariant.
        /// </summary>
        private static Workspace qp(string ddfHash = null)
        {
            var workspace = Workspace.withDatabases("qpclient", "qp");
            ddfHash = ddfHash ?? System.Convert.ToHexString(MD5.HashData(File.ReadAllBytes("qp/user.ddf")));
            File.AppendAllText("PCGeneric.ini", "[QuotePlus]\npath=qp/user.ddf\nhash=" + ddfHash.ToLowerInvariant() + "\n");
            return workspace;
        }

        [Fact]
        public void withAMatchingUserDdfQuotesAreSent()
        {
            using (var workspace = qp())
            {
                // The copy's name begins with 5001 followed by another digit. Quote 5001 is still
                // expected to have a single image, so that file must not count as one of its
                // images.
                File.Copy("qp/images/5001_front.png", "qp/images/50010_front.png");
                workspace.run();

                Assert.Empty(workspace.json("partscheck/qpclient/quotes.json"));
                var import = workspace.json("partscheck/qpclient/imports/1.json");
                Assert.Equal("QP|v 5001 HYUNDAI I30 07 2018 I OWNER", ((string)import["header"]["localAppVersion"]).Substring(0, 4) + " " + string.Join(" ", new[] { "QuoteNo", "VehMake", "VehModel", "VehMonth", "VehYear", "CustName" }.Select(field => (string)import["header"][field])));
                Assert.Equal(new[] { "1 FRONT BUMPER 86511-G4000 560", "2 R/H HEADLAMP 92102-G4000 780" }, import["lines"].Select(line => line["LineNo"] + " " + line["Description"] + " " + line["PartNR"] + " " + line["TradePrice"]));
                Assert.Single(import["images"]);
                Assert.Equal("5002", (string)workspace.json("partscheck/qpclient/imports/2.json")["header"]["QuoteNo"]);
            }
        }

        [Fact]
        public void aQuoteWhoseImagesFailToUploadStaysListedWithTheQuotesAfterIt()
        {
            using (var workspace = qp())
            {
                // A text file among 5001's images makes the run throw InvalidDataException.
                File.WriteAllText("qp/images/5001_notes.txt", "not an image");

                Assert.Throws<InvalidDataException>(() => workspace.run());

                // After the failure both 5001 and the quote listed after it are still in the list.
                Assert.Equal(new[] { "5001", "5002" }, workspace.json("partscheck/qpclient/quotes.json").Select(quote => (string)quote));
            }
        }

        [Theory]
        [InlineData("changed")]
        [InlineData("missing")]
        public void withAChangedOrMissingUserDdfNothingIsReadOrWritten(string ddf)
        {
            // The "changed" case passes a fixed hash instead of the computed one. The "missing"
            // case keeps the computed hash but deletes the file before the run.
            using (var workspace = qp(ddf == "changed" ? "00000000000000000000000000000000" : null))
            {
                if (ddf == "missing")
                    File.Delete("qp/user.ddf");

                workspace.run();

                Assert.Null(workspace.json("partscheck/qpclient/imports/1.json"));
                // Neither case sends anything: no import, both quotes still listed, and
                // priceupdates.json left in place, with a critical line in the log.
                Assert.Equal(2, workspace.json("partscheck/qpclient/quotes.json").Count());
                Assert.True(File.Exists("partscheck/qpclient/priceupdates.json"));
                Assert.Contains("[CRITICAL] Quote Plus user.ddf", File.ReadAllText("PCGeneric.log"));
            }
        }

        [Fact]
        public void priceUpdatesSetLinesWithTheirRateAndAddNewOnes()
        {
            using (var workspace = qp())
            {
                workspace.run();

                // Remarks beginning "P/Check: " pick out the lines the price updates wrote.
                var lines = workspace.select("qp/quoteplus.db", "SELECT QuoteNo, LineNo, Qty, PartType, Description, PartNo, ListPrice, RateAmount FROM QuoteParts WHERE Remarks LIKE 'P/Check: %' ORDER BY QuoteNo");
                Assert.Equal(new[] { "5001 1 1 OEM FRONT BUMPER 86511-G4010 550 110", "5002 2 2 OEM BONNET HINGE 5G0807109 75 0" }, lines.Select(row => string.Join(" ", row.Values)));
                // The new draft item 9602 is reported with lineNo 2, the line added to 5002.
                Assert.Equal("{\"draftItemId\":\"9602\",\"lineNo\":\"2\"}", workspace.json("partscheck/qpclient/newlines.json").Single().ToString(Newtonsoft.Json.Formatting.None));
            }
        }
    }
}
