/*
 * Two xUnit tests each run the "xmlclient" workspace once and then check its output: JSON imports
 * under partscheck/xmlclient/imports and quote XML files under xml/. The first test checks two
 * imports' header fields and lines and which files get archived. The second deletes the autosave
 * and archive folders first and checks that a quote is still imported and archived.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace PCGeneric.Tests
{
    public class XMLTests
    {
        [Fact]
        public void quotesInTheFolderAndAutosaveAreSentAndArchived()
        {
            using (var workspace = new Workspace("xmlclient"))
            {
                workspace.run();

                var imports = new[] { workspace.json("partscheck/xmlclient/imports/1.json"), workspace.json("partscheck/xmlclient/imports/2.json") };
                // A null third import caps the run at two imports, and because either quote may
                // land in 1.json or 2.json, the lookups below pick each one by QuoteNo.
                Assert.Null(workspace.json("partscheck/xmlclient/imports/3.json"));

                var first = imports.Single(import => (string)import["header"]["QuoteNo"] == "1001");
                // Only the first five characters are compared, so any version text after "XML|v"
                // passes.
                Assert.Equal("XML|v", ((string)first["header"]["localAppVersion"]).Substring(0, 5));
                Assert.Equal("TOYOTA", (string)first["header"]["VehMake"]);
                Assert.Equal("COROLLA", (string)first["header"]["VehModel"]);
                Assert.Equal("GLACIER WHITE", (string)first["header"]["VehColour"]);
                // Assert.Equal on sequences compares element by element, so the line order matters
                // as well as the descriptions.
                Assert.Equal(new[] { "FRONT BUMPER BAR", "L/H HEADLAMP" }, first["lines"].Select(line => (string)line["Description"]));
                Assert.Equal("412.50", (string)first["lines"][0]["TradePrice"]);
                // its first Model and Part have no type
                var second = imports.Single(import => (string)import["header"]["QuoteNo"] == "1002");
                Assert.Equal("CAMRY", (string)second["header"]["VehModel"]);
                Assert.Equal(new[] { "FRONT BUMPER BAR", "L/H HEADLAMP" }, second["lines"].Select(line => (string)line["Description"]));

                Assert.True(File.Exists("xml/archive/quote-1001.xml"));
                Assert.True(File.Exists("xml/archive/quote-1002.xml"));
                // Quote 1002 must not remain in the autosave folder after it is archived.
                Assert.False(File.Exists("xml/autosave/quote-1002.xml"));
                Assert.True(File.Exists("xml/notes.xml"));
            }
        }

        [Fact]
        public void withoutTheAutosaveAndArchiveFoldersQuotesAreStillSentAndArchived()
        {
            using (var workspace = new Workspace("xmlclient"))
            {
                // Both deletes are recursive, and the assertion below needs the run to create
                // xml/archive again.
                Directory.Delete("xml/autosave", true);
                Directory.Delete("xml/archive", true);

                workspace.run();

                // Here the test expects import 1 to hold quote 1001.
                Assert.Equal("1001", (string)workspace.json("partscheck/xmlclient/imports/1.json")["header"]["QuoteNo"]);
                Assert.True(File.Exists("xml/archive/quote-1001.xml"));
            }
        }
    }
}
