/*
 * Builds one user's working state from the hash: constructing it loads configuration and picks a
 * quote-package processor, and process() then pushes pending quotes through that processor.
 * Configuration comes from a local file named by the hash when that file was stamped within the
 * last hour, otherwise from the SOAP service, and fresh results are written back to the file.
 * requestConfig parses the values, chooses the processor by ConfigID, and rewrites this
 * executable's polling interval in the ServiceRunner file. isValid is true only if all of that
 * finished without an exception.
 */
using System.Collections.Generic;
using System.Globalization;
using System;
using System.IO;
using System.Reflection;

namespace PCGeneric
{
    class PCUser
    {
        protected string hash;
        /// <summary>
        /// Set to true only as the last step of requestConfig, so any exception while loading or
        /// parsing leaves it false.
        /// </summary>
        protected bool isValidHash = false;

        /// <summary>
        /// Parsed from ConfigID and matched against each processor's id constant to choose the
        /// processor.
        /// </summary>
        protected int quotePackage = -1;
        protected int peakInterval = -1;
        protected string peakStartTime = null;
        protected int offPeakInterval = -1;
        protected string offPeakStartTime = null;

        protected string databasePath = null;
        protected string imagesPath = null;
        protected string filterPattern = null;
        /// <summary>
        /// Stays 10 when ReserveSetting4 does not parse as an integer.
        /// </summary>
        protected int maxImages = 10;

        /// <summary>
        /// Null until requestConfig reaches the switch; process() calls it without a null check, so
        /// callers should check isValid first.
        /// </summary>
        protected BaseQuotePackageProcessor processor = null;

        public PCUser(string hash)
        {
            this.hash = hash;

            // Network and file work happens here, in the constructor; failures are logged and
            // leave the object invalid rather than throwing.
            requestConfig();
        }

        public bool isValid()
        {
            return isValidHash;
        }

        /// <summary>
        /// Any exception from the SOAP call is logged and becomes null, so every caller must handle
        /// a null result.
        /// </summary>
        protected PartscheckSoap.PartscheckService.ConfigData pullConfig()
        {

            try
            {
                EVVOVANTools.Debug.writeLine("Requesting config for user '" + this.hash + "'", EVVOVANTools.ErrorLevel.DEBUG);
                return PartscheckSoap.PCSoap.getConfig(hash);
            }
            catch (Exception ex)
            {
                EVVOVANTools.Debug.writeLine("Soap failed: ", EVVOVANTools.ErrorLevel.WARNING, ex);
                return null;
            }
        }

        /// <summary>
        /// Cache rule, traced: a lastUpdated stamp from 30 minutes ago returns the values stored in
        /// the file; a stamp from 90 minutes ago, a missing stamp or an unparsable stamp pulls from
        /// the service and rewrites the file. If there is no file and the pull fails, null is
        /// returned and requestConfig fails on it.
        /// </summary>
        protected PartscheckSoap.PartscheckService.ConfigData getConfig()
        {
            PartscheckSoap.PartscheckService.ConfigData result = null;

            EVVOVANTools.ConfigInstance instance = new EVVOVANTools.ConfigInstance(this.hash);

            if (instance.exists())
            {
                instance.read();

                string lastUpdated = instance.get("File", "lastUpdated", null);

                // Placeholder only; TryParseExact overwrites it, and the failure branch pulls
                // fresh data without reading it.
                DateTime updated = DateTime.Now.AddYears(-100);

                if (lastUpdated == null)
                {
                    // A file with no stamp is treated as stale.
                    result = this.pullConfig();
                    this.updateConfigFile(instance, result);
                }
                else if(!DateTime.TryParseExact(lastUpdated, "dd/MM/yy HH:mm:ss", new CultureInfo("en-US"), DateTimeStyles.None, out updated))
                {
                    result = this.pullConfig();
                    this.updateConfigFile(instance, result);
                }
                else if (updated < DateTime.Now.AddHours(-1))
                {
                    result = this.pullConfig();
                    this.updateConfigFile(instance, result);
                }
                else
                {
                    // Stamp is under an hour old, so the service is not contacted.
                    result = this.createConfigDataFromInstance(instance);
                }

            }
            else
            {
                result = this.pullConfig();
                this.updateConfigFile(instance, result);
            }

            // A failed pull writes nothing, because updateConfigFile ignores null. This fallback
            // therefore serves stale file values only when the file already existed.
            if (result == null && instance.exists())
                result = this.createConfigDataFromInstance(instance);

            return result;
        }

        /// <summary>
        /// Finds the ServiceRunner "Application" keys starting with "program", stops at the first
        /// domain whose exec matches this executable's file name, and sets its everyNSeconds to the
        /// peak or off-peak interval. The interval has a floor of 2: "1" becomes "2", "30" stays
        /// "30", and a non-numeric value leaves the default "2". DateTime.Parse throws on values it
        /// cannot read, such as "Unknown" from createConfigDataFromInstance, and requestConfig
        /// catches that.
        /// </summary>
        protected void updateServiceRunnerConfig(PartscheckSoap.PartscheckService.ConfigData configData)
        {
            EVVOVANTools.ConfigInstance instance = new EVVOVANTools.ConfigInstance("ServiceRunner");

            if (!instance.exists())
                return;

            instance.read();

            var domains = instance.getDomainKeysStartingWith("Application", "program");

            foreach(string key in domains.Keys)
            {
                string domain = domains[key];

                string exec = instance.get(domain, "exec", "NO MATCH1234");

                if (exec != Path.GetFileName(Assembly.GetEntryAssembly().Location))
                    continue;

                DateTime peakStart = DateTime.Parse(configData.ConfigPeakStart);
                DateTime peakEnd = DateTime.Parse(configData.ConfigPeakEnd);

                string newInterval = "2";
                int convertedInteger = 2;

                // Both comparisons are strict, so the exact start and end instants count as
                // off-peak. Values holding only a time of day parse onto today's date.
                if(DateTime.Now > peakStart && DateTime.Now < peakEnd)
                {
                    if (Int32.TryParse(configData.ConfigIntervalPeak, out convertedInteger))
                        if (convertedInteger < 2)
                            newInterval = "2";
                        else
                            newInterval = convertedInteger.ToString();

                }
                else
                {
                    if (Int32.TryParse(configData.ConfigIntervalOff, out convertedInteger))
                        if (convertedInteger < 2)
                            newInterval = "2";
                        else
                            newInterval = convertedInteger.ToString();
                }

                instance.set(domain, "everyNSeconds", newInterval);
                // Written immediately, then the method returns, so only one matching domain is
                // ever updated.
                instance.write();

                return;
            }
        }

        /// <summary>
        /// Writes the lastUpdated stamp in the same format and culture that getConfig parses, so
        /// the next run within the hour uses this file. Null data leaves the file and its old stamp
        /// untouched.
        /// </summary>
        protected void updateConfigFile(EVVOVANTools.ConfigInstance instance, PartscheckSoap.PartscheckService.ConfigData data)
        {
            if (data == null)
                return;

            instance.set("File", "lastUpdated", DateTime.Now.ToString("dd/MM/yy HH:mm:ss", new CultureInfo("en-US")));
            instance.set("Config", "ConfigID", data.ConfigID);
            instance.set("Config", "ConfigPath", data.ConfigPath);
            instance.set("Config", "ConfigPeakStart", data.ConfigPeakStart);
            instance.set("Config", "ConfigPeakEnd", data.ConfigPeakEnd);
            instance.set("Config", "ConfigIntervalOff", data.ConfigIntervalOff);
            instance.set("Config", "ConfigIntervalPeak", data.ConfigIntervalPeak);
            instance.set("Config", "setting1", data.ReserveSetting1);
            instance.set("Config", "setting2", data.ReserveSetting2);
            instance.set("Config", "setting3", data.ReserveSetting3);
            instance.set("Config", "setting4", data.ReserveSetting4);
            instance.set("Config", "setting5", data.ReserveSetting5);
            instance.write();
        }

        /// <summary>
        /// Any missing key becomes "Unknown", which then fails Int32.Parse in requestConfig and
        /// leaves the user invalid.
        /// </summary>
        protected PartscheckSoap.PartscheckService.ConfigData createConfigDataFromInstance(EVVOVANTools.ConfigInstance instance)
        {
            PartscheckSoap.PartscheckService.ConfigData result = new PartscheckSoap.PartscheckService.ConfigData();

            result.ConfigID = instance.get("Config", "ConfigID", "Unknown");
            result.ConfigPath = instance.get("Config", "ConfigPath", "Unknown");
            result.ConfigPeakStart = instance.get("Config", "ConfigPeakStart", "Unknown");
            result.ConfigPeakEnd = instance.get("Config", "ConfigPeakEnd", "Unknown");
            result.ConfigIntervalOff = instance.get("Config", "ConfigIntervalOff", "Unknown");
            result.ConfigIntervalPeak = instance.get("Config", "ConfigIntervalPeak", "Unknown");
            result.ReserveSetting1 = instance.get("Config", "setting1", "Unknown");
            result.ReserveSetting2 = instance.get("Config", "setting2", "Unknown");
            result.ReserveSetting3 = instance.get("Config", "setting3", "Unknown");
            result.ReserveSetting4 = instance.get("Config", "setting4", "Unknown");
            result.ReserveSetting5 = instance.get("Config", "setting5", "Unknown");

            return result;
        }

        protected void requestConfig()
        {
            try
            {
                PartscheckSoap.PartscheckService.ConfigData configData = this.getConfig();

                // Int32.Parse throws on non-numeric or null values. The outer catch turns that
                // into an invalid user with no processor assigned.
                quotePackage = Int32.Parse(configData.ConfigID);
                peakInterval = Int32.Parse(configData.ConfigIntervalPeak);
                peakStartTime = configData.ConfigPeakStart;
                offPeakInterval = Int32.Parse(configData.ConfigIntervalOff);
                // The off-peak start is taken from the peak end value.
                offPeakStartTime = configData.ConfigPeakEnd;
                databasePath = configData.ConfigPath;
                imagesPath = configData.ReserveSetting2;

                // Any ConfigID that matches none of the listed ids falls to the default and gets a
                // PPGProcessor. The XML and default cases take the filter from ReserveSetting1;
                // the others take it from ReserveSetting3.
                switch (this.quotePackage)
                {
                    case QuotePackages.AQProcessor.id:
                        this.filterPattern = configData.ReserveSetting3;

                        try
                        {
                            maxImages = Int32.Parse(configData.ReserveSetting4);
                        }
                        catch (Exception ex)
                        {
                            // The empty catch keeps the earlier maxImages value, 10 unless
                            // changed.
                            ;
                        }

                        processor = new QuotePackages.AQProcessor(hash, this.databasePath, this.imagesPath, maxImages);
                        break;

                    case QuotePackages.QPProcessor.id:
                        this.filterPattern = configData.ReserveSetting3;

                        try
                        {
                            maxImages = Int32.Parse(configData.ReserveSetting4);
                        }
                        catch (Exception ex)
                        {
                            ;
                        }

                        processor = new QuotePackages.QPProcessor(hash, this.databasePath, this.imagesPath, maxImages);
                        break;

                    case QuotePackages.VQSIGENProcessor.id:
                        this.filterPattern = configData.ReserveSetting3;

                        try
                        {
                            maxImages = Int32.Parse(configData.ReserveSetting4);
                        }
                        catch (Exception ex)
                        {
                            ;
                        }

                        processor = new QuotePackages.VQSIGENProcessor(hash, this.databasePath, this.imagesPath, maxImages);
                        break;

                    case QuotePackages.XMLProcessor.id:
                        this.filterPattern = configData.ReserveSetting1;

                        try
                        {
                            maxImages = Int32.Parse(configData.ReserveSetting4);
                        }
                        catch (Exception ex)
                        {
                            ;
                        }

                        // The XML processor gets neither the images path nor maxImages, although
                        // maxImages is still parsed.
                        processor = new QuotePackages.XMLProcessor(hash, this.databasePath);
                        break;

                    case QuotePackages.O4BProcessor.id:
                        this.filterPattern = configData.ReserveSetting3;

                        try
                        {
                            maxImages = Int32.Parse(configData.ReserveSetting4);
                        }
                        catch (Exception ex)
                        {
                            ;
                        }

                        processor = new QuotePackages.O4BProcessor(hash, this.databasePath, this.imagesPath, maxImages);
                        break;

                    default: //PPG
                        this.filterPattern = configData.ReserveSetting1;

                        try
                        {
                            maxImages = Int32.Parse(configData.ReserveSetting4);
                        }
                        catch (Exception ex)
                        {
                            ;
                        }

                        processor = new QuotePackages.PPGProcessor(hash, this.databasePath, this.imagesPath, maxImages);
                        break;
                }

                // Runs after the processor is assigned, so an exception here leaves a processor in
                // place while isValidHash stays false.
                this.updateServiceRunnerConfig(configData);
            }
            catch (Exception ex)
            {
                EVVOVANTools.Debug.writeLine("Failed parsing config data: ", EVVOVANTools.ErrorLevel.WARNING, ex);
                return;
            }

            this.isValidHash = true;
        }



        /// <summary>
        /// Should we process orders for the ConfigId 
        /// </summary>
        /// <returns></returns>
        protected bool doProcessOrders()
        {
            // Always true, so the order steps in process() always run.
            return true;
        }

        /// <summary>
        /// Order matters: setup must succeed first, then pending quotes are sent and cleared, then
        /// purchase orders are synced, price updates are merged and line-number items are updated.
        /// </summary>
        public void process()
        {

            EVVOVANTools.Debug.writeLine("Starting processing for user '" + this.hash + "'", EVVOVANTools.ErrorLevel.DEBUG);


            EVVOVANTools.Debug.writeLine("Setting up processor", EVVOVANTools.ErrorLevel.DEBUG);

            // A failed setup stops everything, including the purchase-order steps.
            if (!this.processor.setup())
            {
                EVVOVANTools.Debug.writeLine("Failed setting up processor stopping processing", EVVOVANTools.ErrorLevel.CRITICAL);
                return;
            }

            List<Quote.BaseQuote> quotesToUpdate = this.processor.getQuotesToUpdate();

            // Used only to build the debug message below.
            List<string> quoteNumbers = new List<string>();

            foreach (Quote.BaseQuote quote in quotesToUpdate)
            {
                quoteNumbers.Add(quote.getQuoteNumber());
            }

            EVVOVANTools.Debug.writeLine("Found '" + quotesToUpdate.Count.ToString() + "' quotes to update (" + String.Join(", ", quoteNumbers.ToArray()) + ")", EVVOVANTools.ErrorLevel.DEBUG);

            foreach (Quote.BaseQuote quote in quotesToUpdate)
            {
                EVVOVANTools.Debug.writeLine("Processing request for quote '" + quote + "'", EVVOVANTools.ErrorLevel.DEBUG);

                // A quote is cleared when its request succeeds, including the UPDATE_CONFIG and
                // SEND_ERROR_REPORT requests that are not sent. It is also cleared when its number
                // is invalid, so it is not retried on every run. A valid quote whose send failed
                // stays queued, and isQuoteNumberValid is called a second time only in that failed
                // case.
                if (this.processor.processQuoteRequest(quote, this.filterPattern) || !this.processor.isQuoteNumberValid(quote))
                    this.processor.clearQuoteToUpdate(new List<Quote.BaseQuote> { quote });
            }

            if (this.doProcessOrders())
            {
                // These three calls run after all quotes, in this order, whatever the individual
                // quote results were.
                this.processor.syncPurchaseOrders();

                this.processor.mergePriceUpdates();

                this.processor.updateLineNumberItems();
            }

            EVVOVANTools.Debug.writeLine("Ending processing for user '" + this.hash + "'", EVVOVANTools.ErrorLevel.DEBUG);
        }
    }
}
