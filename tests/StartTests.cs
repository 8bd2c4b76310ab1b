/*
 * Checks how a run starts, using the xmlclient workspace. It covers the single-program lock, the
 * per-client config cache in an ini file (fresh, stale or unparsable), a client hash the service
 * rejects, and the interval written back to ServiceRunner.ini. main calls Program's private static
 * Main by reflection, as a real start would. The other tests call Workspace.run directly.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace PCGeneric.Tests
{
    public class StartTests
    {
        private const string quote = "xml/quote-1001.xml";

        /// <summary>
        /// Main is private, so it is found with NonPublic | Static and invoked with an empty
        /// argument array.
        /// </summary>
        private static void main()
        {
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
        }

        [Fact]
        public void aRunWhileAnotherHoldsTheLockDoesNothing()
        {
            using (var workspace = new Workspace("xmlclient"))
            {
                // Another Mutex instance takes ownership first, so the Main call below finds the
                // lock held.
                var other = new EVVOVANTools.Mutex();
                Assert.True(other.singleProgramOwnershipCheck());
                main();
                // The quote file is still there, so Main did no processing while the lock was
                // held.
                Assert.True(File.Exists(quote));

                other.release();
                main();
                // After release, the same call processes the quote and its file is gone.
                Assert.False(File.Exists(quote));
            }
        }

        [Fact]
        public void aFreshCacheIsReadWithoutTheService()
        {
            using (var workspace = new Workspace("xmlclient"))
            {
                // Moving config.json away means the service cannot supply the config, so the run
                // must use the ini written below.
                File.Move("partscheck/xmlclient/config.json", "xmlclient.config.json");
                // lastUpdated is the current time in the dd/MM/yy HH:mm:ss layout, and the ini
                // also carries the peak times and intervals.
                File.WriteAllText("xmlclient.ini", "[File]\nlastUpdated=" + DateTime.Now.ToString("dd/MM/yy HH:mm:ss") + "\n[Config]\nConfigID=9\nConfigPath=xml\nConfigPeakStart=07:00\nConfigPeakEnd=18:00\nConfigIntervalOff=300\nConfigIntervalPeak=30\n");

                workspace.run();

                Assert.NotNull(workspace.json("partscheck/xmlclient/imports/1.json"));
            }
        }

        [Theory]
        [InlineData("01/01/20 10:00:00")]
        [InlineData("not a date")]
        public void aStaleOrUnparsableCacheIsFetchedAgain(string lastUpdated)
        {
            using (var workspace = new Workspace("xmlclient"))
            {
                // ConfigPath "elsewhere" would point the run away from the xml folder, so an
                // import appearing shows that the config was fetched again.
                File.WriteAllText("xmlclient.ini", "[File]\nlastUpdated=" + lastUpdated + "\n[Config]\nConfigID=9\nConfigPath=elsewhere\n");

                workspace.run();

                var cache = new EVVOVANTools.ConfigInstance("xmlclient");
                cache.read();
                Assert.Equal("xml", cache.get("Config", "ConfigPath", null));
                // The stale or unreadable lastUpdated value is expected to be replaced by the
                // refetch.
                Assert.NotEqual(lastUpdated, cache.get("File", "lastUpdated", null));
                Assert.NotNull(workspace.json("partscheck/xmlclient/imports/1.json"));
            }
        }

        [Fact]
        public void aHashTheServiceRejectsIsSkippedAndTheOthersRun()
        {
            // Client 1 is "unknown" and client 2 is xmlclient, so xmlclient's import is expected
            // as imports/2.json.
            using (var workspace = new Workspace("unknown", "xmlclient"))
            {
                workspace.run();

                // No ini is written for the rejected hash, and the parse failure is logged.
                Assert.False(File.Exists("unknown.ini"));
                Assert.NotNull(workspace.json("partscheck/xmlclient/imports/2.json"));
                Assert.Contains("Failed parsing config data", File.ReadAllText("PCGeneric.log"));
            }
        }

        [Theory]
        [InlineData("00:00:00", "23:59:59", "30", "300", "30")]
        [InlineData("00:00:00", "00:00:00", "30", "300", "300")]
        [InlineData("00:00:00", "23:59:59", "1", "300", "2")]
        [InlineData("00:00:00", "00:00:00", "30", "0", "2")]
        public void serviceRunnerGetsThePeakOrOffPeakIntervalAndTwoAtLeast(string peakStart, string peakEnd, string peakInterval, string offInterval, string interval)
        {
            using (var workspace = new Workspace("xmlclient"))
            {
                string program = Path.GetFileName(Assembly.GetEntryAssembly().Location);
                // ServiceRunner.ini lists a second program whose everyNSeconds must stay 5. The
                // exec name is the entry assembly's file name.
                File.WriteAllText("ServiceRunner.ini", "[Application]\nprogram1=Other\nprogram2=PCGeneric\n[Other]\nexec=other.exe\neveryNSeconds=5\n[PCGeneric]\nexec=" + program + "\neveryNSeconds=5\n");
                var config = workspace.json("partscheck/xmlclient/config.json");
                config["ConfigPeakStart"] = peakStart;
                config["ConfigPeakEnd"] = peakEnd;
                config["ConfigIntervalPeak"] = peakInterval;
                config["ConfigIntervalOff"] = offInterval;
                workspace.writeJson("partscheck/xmlclient/config.json", config);

                workspace.run();

                var serviceRunner = new EVVOVANTools.ConfigInstance("ServiceRunner");
                serviceRunner.read();
                // A peak window covering the whole day gives the peak interval, 30. A zero-length
                // window gives the off-peak 300. Configured values of 1 or 0 are raised to 2.
                Assert.Equal(interval, serviceRunner.get("PCGeneric", "everyNSeconds", null));
                Assert.Equal("5", serviceRunner.get("Other", "everyNSeconds", null));
            }
        }
    }
}
