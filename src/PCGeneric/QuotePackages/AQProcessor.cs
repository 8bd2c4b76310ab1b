/*
 * Connects a set of local Access databases to a remote Partscheck SOAP service, moving quotes,
 * purchase orders and price updates between them. The constructor registers five databases under
 * names that end in the hash, and every later method reaches them only through those names.
 * Outgoing, quote headers and costed part lines are read from the ovd and qtet tables and mapped
 * onto service header and data lines. Incoming, purchase orders are written to qtet, PartLog,
 * JobPart and ovd, and price updates to qtet, after which totals are rolled up into QteTotal and
 * ovd. A status flag for each remote item is buffered in statusUpdates and sent as one JSON packet
 * when the purchase order or draft changes or a batch ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using EVVOVANTools;
using EVVOVANDatabase;
using EVVOVANLib;
using PCGeneric.QuotePackages.AQ;
using PCGeneric.Quote;

namespace PCGeneric.QuotePackages
{
    /// <summary>
    /// Passes hash to the base constructor, and later sends it with every SOAP call to identify
    /// this processor to the service.
    /// </summary>
    class AQProcessor : BaseQuotePackageProcessor
    {
        public const int id = 2;
        /// <summary>
        /// Each name/path pair below is filled in by the constructor. The hash suffix gives
        /// processors with different hashes distinct registration names.
        /// </summary>
        public String AQQTEDatabase = "";
        public String AQQTEDatabasePath = "";
        public String AQQTETDatabase = "";
        public String AQQTETDatabasePath = "";
        public String PartLogDatabase = "";
        public String PartLogDatabasePath = "";
        public String AQESTTOTDatabase = "";
        public String AQESTTOTDatabasePath = "";
        public String InvoiceDatabase = "";
        public String InvoiceDatabasePath = "";

        /// <summary>
        /// Identify the batch buffered in statusUpdates. Both are null whenever
        /// sendQuotePackageStatusValues has just run.
        /// </summary>
        protected String poId = null;
        protected String draftId = null;

        /// <summary>
        /// Each entry holds the keys draftItemID and newStatusFlag. addQuotePackageStatusFlag fills
        /// it and sendQuotePackageStatusValues empties it.
        /// </summary>
        protected List<Dictionary<String, String>> statusUpdates = new List<Dictionary<String, String>>();

        public AQProcessor(String hash, String databasePath, String imagesPath, int maxImages)
            : base(hash)
        {
            this.imagesPath = imagesPath;
            this.maxImages = maxImages;

            // databasePath is used only for its directory, and all five files are expected beside
            // it; for example, C:\aq\main.mdb gives C:\aq\aqqte.mdb, C:\aq\aqqtet.mdb and so on.
            String databaseDir = Path.GetDirectoryName(databasePath);

            //Add the AQQTE database
            AQQTEDatabase = "aqqte"+hash;
            AQQTEDatabasePath = databaseDir + Path.DirectorySeparatorChar + "aqqte.mdb";
            Database.add(AQQTEDatabase, new MSAccessDatabase(AQQTEDatabasePath));

            //Add the AQQTET databse
            AQQTETDatabase = "aqqtet" + hash;
            AQQTETDatabasePath = databaseDir + Path.DirectorySeparatorChar + "aqqtet.mdb";
            Database.add(AQQTETDatabase, new MSAccessDatabase(AQQTETDatabasePath));

            //Add the partlog database
            PartLogDatabase = "partLog" + hash;
            PartLogDatabasePath = databaseDir + Path.DirectorySeparatorChar + "AQPartLog.mdb";
            Database.add(PartLogDatabase, new MSAccessDatabase(PartLogDatabasePath));

            //Add the aqESTTOT database
            AQESTTOTDatabase = "aqesttot" + hash;
            AQESTTOTDatabasePath = databaseDir + Path.DirectorySeparatorChar + "aqesttot.mdb";
            Database.add(AQESTTOTDatabase, new MSAccessDatabase(AQESTTOTDatabasePath));

            //Add the job database
            InvoiceDatabase = "aqjobet2" + hash;
            InvoiceDatabasePath = databaseDir + Path.DirectorySeparatorChar + "aqjobet2.mdb";
            Database.add(InvoiceDatabase, new MSAccessDatabase(InvoiceDatabasePath));
        }

        public override List<BaseQuote> getQuotesToUpdate()
        {
            List<BaseQuote> rtn = new List<BaseQuote>();
            try
            {
                // The service returns the quote numbers waiting for an upload under this hash, and
                // each one is wrapped in a BaseQuote.
                string[] quotes = PartscheckSoap.PCSoap.getList(hash);
                // A null or empty reply and any exception both give an empty list, so callers
                // never get null.
                if (quotes == null || quotes.Length == 0)
                    return new List<BaseQuote>();

                foreach (string quote in quotes)
                    rtn.Add(new BaseQuote(quote));

            }
            catch (Exception ex)
            {
                Debug.writeLine("Getting Quotes To Update Failed: ", ErrorLevel.CRITICAL, ex);
                return new List<BaseQuote>();
            }

            return rtn;
        }

        public override void clearQuoteToUpdate(List<BaseQuote> quotesToUpdate)
        {
            // With nothing to clear, no service call is made.
            if (quotesToUpdate == null || quotesToUpdate.Count == 0)
                return;

            try
            {
                List<String> myQuotes = new List<String>();
                foreach (BaseQuote quote in quotesToUpdate)
                    myQuotes.Add(quote.getQuoteNumber());
                // Sends the quote numbers back so the service removes them from its waiting list.
                // A failure is only logged, so those quotes may be listed again.
                PartscheckSoap.PCSoap.clearList(hash, myQuotes.ToArray());
            }
            catch (Exception ex)
            {
                Debug.writeLine("Clearing list of quotes to update Failed: ", ErrorLevel.CRITICAL, ex);
                return;
            }
        }

        public override bool isQuoteNumberValid(BaseQuote quote)
        {
            long quoteNumber;
            // Only text that parses as a long gets this far, and the parsed number, not the raw
            // text, is concatenated into the query.
            if (!long.TryParse(quote.getQuoteNumber(), out quoteNumber))
                return false;

            String sql = @"SELECT 
                                ovd.Est_no
                            FROM ovd 
                            WHERE ovd.Est_no="+quoteNumber;

            List<Dictionary<String, String>> results = Database.select(this.AQQTEDatabase, sql);
            // Valid means at least one ovd row has this Est_no; duplicates still count as valid
            // here.
            return (results.Count != 0);
        }

        // parseHeaderDateDetails(header, row)
        protected PartscheckSoap.PartscheckService.HeaderLines parseHeaderDateDetails(PartscheckSoap.PartscheckService.HeaderLines header, Dictionary<String, String> row)
        {
            // Year is split on '/' into month and year. For example, "03/2015" gives month "03",
            // year "2015" and model number "2015", while "2015" alone lands in VehMonth with an
            // empty year.
            string sYear = row["Year"];
            List<String> yearAry = null;
            try
            {
                // A null Year throws here and is caught, which leaves an empty list so that all
                // three fields become empty.
                yearAry = sYear.Split('/').ToList();
            }
            catch (Exception)
            {
                yearAry = new List<String>();
            }

            if (yearAry.Count == 2)
            {
                header.VehMonth = yearAry[0].Trim();
                header.VehYear = yearAry[1].Trim();
                // getHeaderLine later overwrites VehModelNo with the Model column, so this value
                // does not survive.
                header.VehModelNo = header.VehYear;
            }
            else if (yearAry.Count == 1)
            {
                header.VehMonth = yearAry[0].Trim();
                header.VehYear = "";
                header.VehModelNo = "";
            }
            else
            {
                // Three or more '/'-separated parts also end up here, clearing all three fields.
                header.VehMonth = "";
                header.VehYear = "";
                header.VehModelNo = "";
            }

            return header;
        }

        // now we need to look into the string....
        protected PartscheckSoap.PartscheckService.HeaderLines parseHeaderVehicleDetails(PartscheckSoap.PartscheckService.HeaderLines header, Dictionary<String, String> row)
        {
            // Vehicle is split on spaces with empty entries dropped, so runs of spaces do not
            // create empty tokens. A null value is caught below and treated as no tokens.
            string sVeh = row["Vehicle"];
            char[] delimiter = { ' ' };
            List<String> vehAry = null;
            try
            {
                vehAry = sVeh.Split(delimiter, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            catch (Exception)
            {
                vehAry = new List<String>();
            }


            // Token count picks the mapping. For example, "Make Model Series Body" gives make,
            // model and body style from tokens one, two and three, with no series and the fourth
            // token ignored. Five tokens give make, model, series and body from the first four.
            // Six or more match no case and leave the header's vehicle fields as they were.
            switch (vehAry.Count)
            {
                case 0:
                    header.VehMake = "";
                    header.VehModel = "";
                    header.VehSeries = "";
                    header.VehBodyStyle = "";
                    break;

                case 1:
                    header.VehMake = vehAry[0].Trim();
                    header.VehModel = "";
                    header.VehSeries = "";
                    header.VehBodyStyle = "";
                    break;

                case 2:
                    header.VehMake = vehAry[0].Trim();
                    header.VehModel = vehAry[1].Trim();
                    header.VehSeries = "";
                    header.VehBodyStyle = "";
                    break;

                case 3:
                    header.VehMake = vehAry[0].Trim();
                    header.VehModel = vehAry[1].Trim();
                    header.VehSeries = "";
                    header.VehBodyStyle = vehAry[2].Trim();
                    break;

                case 4:
                    header.VehMake = vehAry[0].Trim();
                    header.VehModel = vehAry[1].Trim();
                    header.VehSeries = "";
                    header.VehBodyStyle = vehAry[2].Trim();
                    break;

                case 5:
                    header.VehMake = vehAry[0].Trim();
                    header.VehModel = vehAry[1].Trim();
                    header.VehSeries = vehAry[2].Trim();
                    header.VehBodyStyle = vehAry[3].Trim();
                    break;
            }

            return header;
        }

        public override PartscheckSoap.PartscheckService.HeaderLines getHeaderLine(BaseQuote quote)
        {
            long quoteNumber;
            // Unlike isQuoteNumberValid, an unparsable number is an error here rather than a false
            // result.
            if (!long.TryParse(quote.getQuoteNumber(), out quoteNumber))
                throw new Exception("Invalid quote number.");

            String sql = @"SELECT 
                                ovd.Est_no, 
                                ovd.Year, 
                                ovd.Vehicle, 
                                ovd.Model, 
                                ovd.Transmission, 
                                ovd.Color, 
                                ovd.Vin, 
                                ovd.Claim_no, 
                                ovd.Est_by, 
                                ovd.Owner, 
                                ovd.Rego 
                            FROM ovd 
                            WHERE ovd.Est_no=" + quoteNumber;

            List<Dictionary<String, String>> results = Database.select(AQQTEDatabase, sql);
            // Exactly one ovd row is required. Zero rows also fail, with the same "Duplicate"
            // exception and log text.
            if (results.Count != 1)
            {
                Debug.writeLine("Duplicate quote number found for quote number '" + quote + "'", ErrorLevel.MEDIUM);
                throw new Exception("Duplicate quote number found.");
            }
            Dictionary<String, String> row = results[0];

            PartscheckSoap.PartscheckService.HeaderLines header = new PartscheckSoap.PartscheckService.HeaderLines();
            // Tags the header with the prefix "AQ|v" followed by the version from Config.
            header.localAppVersion = "AQ|v" + EVVOVANTools.Config.getVersion();
            header.QuoteNo = quote.getQuoteNumber();
            // Order matters: the date parse sets VehModelNo, which the Model column then replaces
            // a few lines below.
            header = this.parseHeaderDateDetails(header, row);
            header = this.parseHeaderVehicleDetails(header, row);
            // These columns are copied as they come from the row, without cleanString.
            header.VehTransmission = row["Transmission"];
            header.VehModelNo = row["Model"];
            header.VehColour = row["Color"];
            header.VINNo = row["Vin"];
            header.ClaimNo = row["Claim_no"];
            header.EstimatorName = row["Est_by"];
            header.CustName = row["Owner"];
            header.Rego = row["Rego"];

            return header;
        }


        public override PartscheckSoap.PartscheckService.DataLines[] getDataLines(BaseQuote quote, String filterPattern)
        {
            List<PartscheckSoap.PartscheckService.DataLines> dataLines = new List<PartscheckSoap.PartscheckService.DataLines>();
            long quoteNumber;
            // A non-numeric quote number yields an empty array rather than an exception.
            if (!long.TryParse(quote.getQuoteNumber(), out quoteNumber))
                return dataLines.ToArray();

            // Only rows with Part_cc = 'Y' are sent, and Part_cc_ln is exposed under the alias
            // ItemType for the ItemType field.
            String sql = @"SELECT 
                                qtet.LnSeq, 
                                qtet.Supp_no, 
                                qtet.Part_Qty, 
                                qtet.Part_cc_ln AS ItemType, 
                                qtet.Desp, 
                                qtet.Part_list, 
                                qtet.Part_no 
                            FROM qtet 
                            WHERE Est_no = " + quoteNumber + " AND Part_cc = 'Y'";
            List<Dictionary<String, String>> results = Database.select(AQQTETDatabase, sql);

            PartscheckSoap.PartscheckService.DataLines dataline;
            foreach (Dictionary<String, String> row in results)
            {
                dataline = new PartscheckSoap.PartscheckService.DataLines();
                dataline.QuoteNo = quote.getQuoteNumber();
                // Every column goes through cleanString, so nulls arrive at the service as empty
                // strings.
                dataline.LineNo = cleanString(row["LnSeq"]);
                dataline.AddlQuoteNo = cleanString(row["Supp_no"]);
                dataline.LineQty = cleanString(row["Part_Qty"]);
                dataline.ItemType = cleanString(row["ItemType"]);
                dataline.Description = cleanString(row["Desp"]);
                dataline.TradePrice = cleanString(row["Part_list"]);
                dataline.PartNR = cleanString(row["Part_no"]);
                dataLines.Add(dataline);
            }
            return dataLines.ToArray();
        }

        private String cleanString(String trimStr)
        {
            // Null and empty both map to the empty string, so the Replace and Trim below never see
            // null.
            if (trimStr == "" || trimStr == null)
                return "";

            // Each pair of backslash characters becomes "//", then outer whitespace is trimmed;
            // for example, "  A\\B " holding two backslashes gives "A//B", while a single
            // backslash is left as it is.
            trimStr = trimStr.Replace("\\\\", "//");
            return trimStr.Trim();
        }

        //---------------------//
        //Handler Functions
        //---------------------//
        public override String getFileFilter(BaseQuote quote)
        {
            // Matches any extension on the quote number; quote 1234 gives the pattern "1234.*".
            return quote.getQuoteNumber() + ".*";
        }



        // getVersion( header)
        protected int getVersion(PartscheckSoap.PartscheckService.PurchaseOrderHeader_V2 header)
        {
            // The version comes from poNumber and defaults to 0. The final int.Parse throws if the
            // extracted text is not an integer.
            string sVersion = "0";

            if (header.isCredit == "1")
            {
                // For a credit, the text after the last "(CR" has "(CR" and every ")" removed; for
                // example, "1234(CR2)" gives 2, and "1234(CR)" leaves the default 0.
                int index = header.poNumber.LastIndexOf("(CR");
                if (index != -1)
                {
                    string cr = header.poNumber.Substring(index).Replace("(CR", "").Replace(")", "");
                    if (cr != "")
                        sVersion = cr;
                }
            }
            else
            {
                // For an order, exactly one '-' is needed; "1234-3" gives 3, while "1234" or
                // "12-34-5" keep 0.
                List<String> expPO = header.poNumber.Split('-').ToList();
                if (expPO.Count == 2)
                {
                    try
                    {
                        sVersion = expPO[1];
                    }
                    catch (Exception)
                    {
                        ; // no version
                    }
                }
            }

            return int.Parse(sVersion);
        }

        // writePurchaseOrderHeader(PartscheckSoap.PartscheckService.PurchaseOrderHeader_V2 header, List<PartscheckSoap.PartscheckService.PurchaseOrderData_V2> dataLines)
        private void writePurchaseOrderHeader(PartscheckSoap.PartscheckService.PurchaseOrderHeader_V2 header, List<PartscheckSoap.PartscheckService.PurchaseOrderData_V2> dataLines)
        {
            // The version becomes OrderNo in PartLog, so each credit or numbered order for a quote
            // has its own PartLog row.
            int version = getVersion(header);

            // check if record exists
            String strVersion = version.ToString();

            // Credits and orders with the same quote and OrderNo are kept apart: credits match
            // only TransType 'RTN', and orders match anything else, including NULL. The same
            // filter is reused on the UPDATE below, so it hits the row found here.
            String strCredit = "";
            if (header.isCredit == "1")
                strCredit = " and TransType = 'RTN'";
            else
                strCredit = " and (TransType IS NULL or TransType <> 'RTN')";

            String sql = "SELECT * FROM PartLog where Est_no = {0} and OrderNo = {1}" + strCredit;
            List<Dictionary<String, String>> results = Database.select(PartLogDatabase, sql, header.quoteNr, strVersion);

            // OrdType is always "PAR". dInvTotal sums partCost × qtyOrdered, and iQtyRows counts
            // lines rather than quantities.
            int iOrdQty = 0;
            int iQtyRows = 0;
            String sOrdType = "PAR";
            String sTransType = "";
            String sInvTot = "0";
            double dInvTotal = 0.0;

            List<String> invNrAry = new List<String>();
            Dictionary<String, Dictionary<String, String>> supplierInvNrData = new Dictionary<String, Dictionary<String, String>>();

            String tmpCompanyCode = "";
            String tmpCompanyName = "";
            // If there are no lines, or the first line has no dateReceived, the invoice date falls
            // back to today as dd/MM/yy.
            String tmpInvoiceDate = System.DateTime.Now.ToString("dd/MM/yy");

            if (dataLines.Count > 0)
            {
                // The supplier code and name come only from the first line's partDescn JSON and
                // are capped by maxLengthString at 8 and 40. A missing accountCode or supplierName
                // key throws KeyNotFoundException.
                Dictionary<String, String> tmpDataRow = EVVOVANTools.JSON.decode<Dictionary<String, String>>(dataLines[0].partDescn);
                tmpCompanyCode = maxLengthString(tmpDataRow["accountCode"], 8);
                if (tmpCompanyCode == null) tmpCompanyCode = "";
                tmpCompanyName = maxLengthString(tmpDataRow["supplierName"], 40);
                if (tmpCompanyName == null) tmpCompanyName = "";

                if (dataLines[0].dateReceived != "")
                    tmpInvoiceDate = dataLines[0].dateReceived;
            }

            if (header.isCredit == "1")
            {
                sTransType = "RTN";
                // For example, a credit with lines (cost 10.5, qty 2) and (cost 4, qty 1) gives
                // iQtyRows 2, iOrdQty 3 and dInvTotal 25. Credit numbers are collected without
                // duplicates.
                foreach (PartscheckSoap.PartscheckService.PurchaseOrderData_V2 dataLine in dataLines)
                {
                    iQtyRows++;

                    iOrdQty += int.Parse(dataLine.qtyOrdered);
                    dInvTotal += double.Parse(dataLine.partCost) * int.Parse(dataLine.qtyOrdered);
                    if (!invNrAry.Contains(dataLine.supplierCreditNr))
                        invNrAry.Add(dataLine.supplierCreditNr);
                }
            }
            else
            {
                Debug.writeLine("Processing for invoices");
                int totalQtySupplied = 0;
                foreach (PartscheckSoap.PartscheckService.PurchaseOrderData_V2 dataLine in dataLines)
                {
                    try
                    {
                        // Only supplied lines are grouped per supplierInvNr. listPrice sums
                        // partRetail × qtySupplied, buyPrice sums partCost × qtySupplied, and
                        // invoiceTotal is always buyPrice × 1.1, recalculated from the running
                        // buyPrice.
                        if (int.Parse(dataLine.qtySupplied) > 0)
                        {
                            String supplierInvoiceNumber = dataLine.supplierInvNr;
                            if (supplierInvNrData.ContainsKey(supplierInvoiceNumber))
                            {
                                Debug.writeLine("Adding line to invoice: " + supplierInvoiceNumber);
                                // For example, invoice lines (cost 20, supplied 2) then (cost 5,
                                // supplied 1) give a buyPrice of 40, then 45, and an invoiceTotal
                                // of 45 × 1.1. Running sums are stored as strings and parsed back
                                // on each step.
                                supplierInvNrData[supplierInvoiceNumber]["listPrice"] = (
                                    double.Parse(supplierInvNrData[supplierInvoiceNumber]["listPrice"]) + (
                                        double.Parse(dataLine.partRetail) * int.Parse(dataLine.qtySupplied)
                                     )
                                    ).ToString();
                                supplierInvNrData[supplierInvoiceNumber]["buyPrice"] = (
                                        double.Parse(supplierInvNrData[supplierInvoiceNumber]["buyPrice"]) + (
                                        double.Parse(dataLine.partCost) * int.Parse(dataLine.qtySupplied)
                                    )
                                ).ToString();
                                supplierInvNrData[supplierInvoiceNumber]["invoiceTotal"] = (
                                    double.Parse(supplierInvNrData[supplierInvoiceNumber]["buyPrice"]) * 1.1
                                    ).ToString();

                            }
                            else
                            {
                                // The first line for an invoice fixes its company name, quote
                                // number, poNumber and receipt date for all later lines of that
                                // invoice.
                                Debug.writeLine("Creating invoice: " + supplierInvoiceNumber);
                                Dictionary<String, String> invoiceValues = new Dictionary<String, String>();
                                invoiceValues["listPrice"] = (double.Parse(dataLine.partRetail) * int.Parse(dataLine.qtySupplied)).ToString();
                                invoiceValues["buyPrice"] = (double.Parse(dataLine.partCost) * int.Parse(dataLine.qtySupplied)).ToString();
                                invoiceValues["invoiceTotal"] = (double.Parse(invoiceValues["buyPrice"]) * 1.1).ToString();
                                invoiceValues["companyName"] = tmpCompanyName;
                                invoiceValues["quoteNumber"] = header.quoteNr;
                                invoiceValues["poNumber"] = dataLine.poNumber;
                                invoiceValues["receiptDate"] = tmpInvoiceDate;
                                supplierInvNrData.Add(supplierInvoiceNumber, invoiceValues);
                            }
                        }
                    }
                    catch (Exception recExp)
                    {
                        // A parse failure here only skips the grouping for this line. The parses
                        // just below are outside this try, so a bad quantity there ends the
                        // method, and the exception reaches the catch in syncPurchaseOrders.
                        Debug.writeLine("Unknown error: ", ErrorLevel.HIGH, recExp);
                    }


                    // Every line is counted here, supplied or not, and dInvTotal uses qtyOrdered,
                    // not qtySupplied.
                    iQtyRows++;

                    iOrdQty += int.Parse(dataLine.qtyOrdered);
                    totalQtySupplied += int.Parse(dataLine.qtySupplied);
                    dInvTotal += double.Parse(dataLine.partCost) * int.Parse(dataLine.qtyOrdered);
                    if (!invNrAry.Contains(dataLine.supplierInvNr))
                        invNrAry.Add(dataLine.supplierInvNr);
                }

                // For example, 5 ordered and 5 supplied gives REC, while 3 supplied gives ORD.
                // With no lines, 0 >= 0 also gives REC.
                if (totalQtySupplied >= iOrdQty)
                {
                    sTransType = "REC";
                }
                else
                {
                    sTransType = "ORD";
                }
            }

            foreach (String supplierInvoiceNumber in supplierInvNrData.Keys)
            {
                // Each grouped invoice is updated if JobPart already has it for this quote,
                // otherwise inserted.
                if (invoiceExists(
                    supplierInvNrData[supplierInvoiceNumber]["quoteNumber"],
                    supplierInvoiceNumber,
                    supplierInvNrData[supplierInvoiceNumber]["poNumber"]
                    ))
                {
                    updateInvoice(
                        supplierInvNrData[supplierInvoiceNumber]["quoteNumber"],
                        supplierInvoiceNumber,
                        supplierInvNrData[supplierInvoiceNumber]["listPrice"],
                        supplierInvNrData[supplierInvoiceNumber]["buyPrice"],
                        supplierInvNrData[supplierInvoiceNumber]["invoiceTotal"],
                        supplierInvNrData[supplierInvoiceNumber]["receiptDate"]
                    );
                }
                else
                {
                    insertInvoice(
                        supplierInvNrData[supplierInvoiceNumber]["quoteNumber"],
                        supplierInvNrData[supplierInvoiceNumber]["companyName"],
                        supplierInvNrData[supplierInvoiceNumber]["listPrice"],
                        supplierInvNrData[supplierInvoiceNumber]["buyPrice"],
                        supplierInvoiceNumber,
                        supplierInvNrData[supplierInvoiceNumber]["invoiceTotal"],
                        supplierInvNrData[supplierInvoiceNumber]["receiptDate"]
                    );
                }
            }


            // All invoice or credit numbers, joined by commas, are capped by maxLengthString at 12
            // characters for sInvNum.
            string newSup = maxLengthString(string.Join(",", invNrAry.ToArray()), 12);

            // poDate is parsed with the current culture and stored as yyyy-MM-dd. This value also
            // feeds the ovd update at the end.
            String sDeliveryDate = System.DateTime.Parse(header.poDate).ToString("yyyy-MM-dd");

            // The SELECT above chooses the path: with no matching row a new PartLog row is
            // inserted, otherwise that row is updated.
            if (results.Count == 0)
            {
                sql = @"INSERT INTO PartLog 
                            (Est_No, OrderNo,CompanyCode,CompanyName,OrderDate,OrdType,TransType,OrdQty,InvTot,sInvNum) 
                        VALUES 
                            ({0},{1},'{2}','{3}','{4}','{5}','{6}',{7},{8},'{9}') ";

                Database.insert(PartLogDatabase, sql, header.quoteNr, strVersion, tmpCompanyCode, tmpCompanyName, sDeliveryDate, sOrdType, sTransType, iQtyRows.ToString(), dInvTotal, newSup);
            }
            else
            {
                sql = @"UPDATE PartLog SET
                            CompanyCode = '{0}',
                            CompanyName = '{1}',
                            OrderDate = '{2}',
                            OrdType = '{3}',
                            TransType = '{4}',
                            OrdQty = {5},
                            InvTot = {6},
                            sInvNum = '{7}'
                          WHERE Est_No = {8} and OrderNo = {9}" + strCredit;

                Database.insert(PartLogDatabase, sql, tmpCompanyCode, tmpCompanyName, sDeliveryDate, sOrdType, sTransType, iQtyRows.ToString(), dInvTotal, newSup, header.quoteNr, strVersion);
            }

            //Calculate and Validate Supplier Order Process
            sql = @"SELECT 
                      p.TransType,            
                      SUM(p.OrdQty) as cntItems,
                      dd.myDate
                      FROM Partlog p 
                      INNER JOIN      
                      (
                          SELECT 
                            p2.TransType, 
                            MAX(p2.OrderDate) as myDate
                          FROM PartLog p2 
                          WHERE p2.Est_no = {0}  
                          GROUP BY p2.TransType
                      ) dd ON dd.TransType = p.TransType 
                      WHERE Est_no = {0}
                      GROUP BY p.TransType, dd.myDate ";

            // Groups this quote's PartLog rows by TransType, summing OrdQty and taking the latest
            // OrderDate for each type, so this query runs after the insert or update above.
            List<Dictionary<String, String>> rows = Database.select(PartLogDatabase, sql, header.quoteNr);

            int Part_to_come = 0;
            int Part_to_order = 0;
            int Part_to_return = 0;

            // The text "NULL" is a marker that the IIF calls in the ovd update turn into a real
            // NULL. clean strips single quotes from dates so they fit inside the quoted literals.
            String Part_ord_date = "NULL";
            String Part_to_come_date = "NULL";
            String Part_returned_date = "NULL";
            foreach (Dictionary<String, String> row in rows)
            {
                //Orders
                if (row["TransType"] == "ORD")
                {
                    Part_to_come += int.Parse(row["cntItems"]);
                    Part_ord_date = this.clean(row["myDate"]);
                }
                //Recieved
                else if (row["TransType"] == "REC")
                {
                    Part_to_come += int.Parse(row["cntItems"]);
                    Part_to_order += int.Parse(row["cntItems"]);
                    Part_to_come_date = this.clean(row["myDate"]);
                }
                //Returned
                else if (row["TransType"] == "RTN")
                {
                    Part_to_return += int.Parse(row["cntItems"]);
                    Part_to_come += int.Parse(row["cntItems"]);
                    Part_returned_date = this.clean(row["myDate"]);
                }
            }

            //Get the total count of received items
            sql = "Select count(*) as cnt from qtet where Est_no = {0} and Part_ord_status = 'R';";
            List<Dictionary<String, String>> qteRows = Database.select(AQQTETDatabase, sql, header.quoteNr);
            if (qteRows.Count == 1)
            {
                // This count of qtet lines with status 'R' replaces whatever REC rows added above.
                // The lines were written before this method runs, so their statuses are already
                // current.
                Part_to_order = int.Parse(qteRows[0]["cnt"]);
            }
            else
            {
                Part_to_order = 0;
            }

            // Arguments are positional: {0} is sDeliveryDate, {1} the company name capped at 30,
            // {2} Part_to_order (written to Part_to_come), {3} Part_to_come_date, {4} the quote,
            // {5} Part_to_come (written to Part_ord_no), {6} Part_to_return and {7} the returned
            // date.
            sql = @"UPDATE ovd SET 
                                    Part_ord_date = IIF('{0}' = 'NULL', NULL, '{0}'),
                                    Part_ord_no = '{5}',
                                    Part_sup = '{1}', 
                                    Part_to_come = {2}, 
                                    Part_to_come_date = IIF('{3}' = 'NULL', NULL, '{3}'),
                                    Part_return_no = {6},
                                    Part_return_date = IIF('{7}' = 'NULL', NULL, '{7}')
                                where Est_no = {4}";

            Database.update(
                AQQTEDatabase,
                sql,
                sDeliveryDate,
                maxLengthString(tmpCompanyName, 30),
                Part_to_order.ToString(),
                Part_to_come_date,
                header.quoteNr,
                Part_to_come.ToString(),
                Part_to_return.ToString(),
                Part_returned_date
            );
        }

        private bool invoiceExists(String quoteNumber, String supplierInvoiceNumber, String poNumber)
        {
            // An invoice matches on the raw supplier number or on a combined supplier/PO form, for
            // the same quote.
            String sql = "SELECT Est_no FROM JobPart where Est_no = {0} and (invc_no = '{1}' or invc_no = '{2}');";

            // check the invoice number from aqjobet2 + poNumber
            Debug.writeLine("Supplier Invoice Number: '" + supplierInvoiceNumber + "', poNumber: '" + poNumber + "'", ErrorLevel.LOW);
            // For example, "INV123" with "PO98765" gives "INV123/PO98765", which is cut to its
            // first 12 characters, "INV123/PO987". The raw supplier number is not cut in this
            // check.
            String invNumber = supplierInvoiceNumber + "/" + poNumber;
            if (invNumber.Length > 12)
                invNumber = invNumber.Substring(0, 12);

            List<Dictionary<String, String>> results = Database.select(
                InvoiceDatabase,
                sql,
                quoteNumber,
                supplierInvoiceNumber,
                invNumber
            );

            return (results.Count > 0);
        }

        private void insertInvoice(String quoteNumber, String companyName, String listPrice, String buyPrice, String supplierInvoiceNumber, String invoiceTotal, String invoiceDate)
        {
            // Job_no is taken from the single ovd row for the quote; with none or several rows, no
            // invoice is written.
            String sql = @"SELECT Job_no FROM ovd where Est_no = {0};";
            List<Dictionary<String, String>> rows = Database.select(AQQTEDatabase, sql, quoteNumber);

            if (rows.Count != 1)
                return;

            String jobNumber = rows[0]["Job_no"];
            // An empty job number is stored as 0 because Job_no is written unquoted into the
            // numeric column.
            if (jobNumber == "")
                jobNumber = "0";

            // iType is fixed at 7, Buy receives buyPrice and Sell receives listPrice.
            sql = @"INSERT INTO JobPart 
                                (Est_no, Job_no, iType, CompanyName, Buy, Sell, Invc_no, Invd_d, InvTot)
                             VALUES
                                ({0},{1},7,'{2}',{3},{4},'{5}','{6}',{7});";

            // The number is cut to 12 characters, the same limit updateInvoice applies, so an
            // update can match what was inserted.
            if (supplierInvoiceNumber.Length > 12)
            {
                supplierInvoiceNumber = supplierInvoiceNumber.Substring(0, 12);
            }

            Database.insert(
                InvoiceDatabase,
                sql,
                quoteNumber,
                jobNumber,
                companyName,
                buyPrice,
                listPrice,
                supplierInvoiceNumber,
                invoiceDate,
                invoiceTotal
            );
        }

        private void updateInvoice(String quoteNumber, String supplierInvoiceNumber, String listPrice, String buyPrice, String invoiceTotal, String invoiceDate)
        {
            // After cutting, the match is on Invc_no equal to the cut supplier number only, not
            // the combined form that invoiceExists also accepts.
            if (supplierInvoiceNumber.Length > 12)
            {
                supplierInvoiceNumber = supplierInvoiceNumber.Substring(0, 12);
            }
            // Placeholders: {0} Buy, {1} Sell, {2} InvTot, {3} quote, {4} invoice number, {5}
            // date.
            string sql = "update JobPart set Buy = {0}, Sell = {1}, InvTot = {2}, Invd_d = '{5}' where Est_no = {3} and Invc_no = '{4}';";

            Database.update(
                InvoiceDatabase,
                sql,
                buyPrice,
                listPrice,
                invoiceTotal,
                quoteNumber,
                supplierInvoiceNumber,
                invoiceDate
            );
        }

        protected void addQuotePackageStatusFlag(String poId, String draftId, String draftItemId, String status)
        {
            // Flags are batched per poId/draftId pair. Purchase order lines pass a null draftId
            // and price updates a null poId, so a change of order, of draft or of kind flushes the
            // old batch first. On an empty buffer the flush sends nothing.
            if (this.poId != poId || this.draftId != draftId)
            {
                sendQuotePackageStatusValues();
                this.poId = poId;
                this.draftId = draftId;
            }

            Dictionary<String, String> updateLine = new Dictionary<string, string>();
            updateLine.Add("draftItemID", draftItemId);
            updateLine.Add("newStatusFlag", status);
            statusUpdates.Add(updateLine);
        }

        /// <summary>
        /// An empty buffer sends nothing, but the reset at the end still runs.
        /// </summary>
        protected void sendQuotePackageStatusValues()
        {
            if (statusUpdates.Count > 0)
            {
                Dictionary<String, Object> packet = new Dictionary<string, object>();
                packet.Add("hash", this.hash);
                packet.Add("action", "setQuotePackageStatusFlag");
                packet.Add("poID", this.poId);
                packet.Add("draftID", this.draftId);
                packet.Add("statusAry", this.statusUpdates);
                Debug.writeLine("Sending Status Values ('" + this.poId + "', '" + this.draftId + "'): ", ErrorLevel.COM_SERVER);
                int rowIndex = 1;
                foreach (var statusUpdate in statusUpdates)
                {
                    Debug.writeLine("Row: " + rowIndex, ErrorLevel.COM_SERVER);
                    Debug.writeLine("DraftItemId: " + statusUpdate["draftItemID"], ErrorLevel.COM_SERVER);
                    Debug.writeLine("newStatusFlag: " + statusUpdate["newStatusFlag"], ErrorLevel.COM_SERVER);
                    rowIndex++;
                }
                // The packet (hash, action, poID, draftID and the flag list) is JSON-encoded with
                // a "JSON:" prefix and passed to the same service call that syncPurchaseOrders
                // uses with the bare hash. The reply is not used.
                String jsonStr = "JSON:" + EVVOVANTools.JSON.encode(packet);

                PartscheckSoap.PCSoap.getWaitingPurchaseOrderList(jsonStr);
            }
            // Resetting here means the next addQuotePackageStatusFlag always starts a new batch.
            this.poId = null;
            this.draftId = null;
            this.statusUpdates = new List<Dictionary<string, string>>();
        }

        // writePurchaseOrderDataLine(PartscheckSoap.PartscheckService.PurchaseOrderHeader_V2 header, PartscheckSoap.PartscheckService.PurchaseOrderData_V2 dataLine, List<PartscheckSoap.PartscheckService.PurchaseOrderData_V2> dataLines)
        private void writePurchaseOrderDataLine(PartscheckSoap.PartscheckService.PurchaseOrderHeader_V2 header, PartscheckSoap.PartscheckService.PurchaseOrderData_V2 dataLine, List<PartscheckSoap.PartscheckService.PurchaseOrderData_V2> dataLines)
        {
            // calc the supplier status
            String poDate = header.poDate;
            // The status becomes C for credits. Otherwise, for example, a received line with 4
            // ordered and 4 supplied gives R, with 2 supplied gives O, and a line with no received
            // date also gives O.
            String sPartOrderStatus = "";
            int iNoInvoiceRows = 0;

            // partDescn carries JSON extras; accountCode, draftItemID and
            // lastQuotePackageStatusFlag are read below, and a missing key throws
            // KeyNotFoundException.
            Dictionary<string, string> dataLineExtra = JSON.decode<Dictionary<string, string>>(dataLine.partDescn);
            if (dataLineExtra["accountCode"] == null)
                dataLineExtra["accountCode"] = "";

            // calculate number of invoice rows
            try
            {
                // Counts supplied lines across the whole purchase order, not just this line. A
                // parse failure stops the count at the lines counted so far.
                foreach (PartscheckSoap.PartscheckService.PurchaseOrderData_V2 dLine in dataLines)
                {
                    if (int.Parse(dLine.qtySupplied) > 0)
                        iNoInvoiceRows++;
                }
            }
            catch (Exception)
            {
                ;
            }

            if (header.isCredit == "1")
            {
                sPartOrderStatus = "C";
            }
            else
            {
                if ((dataLine.dateReceived == "") && (iNoInvoiceRows == 0))
                {
                    sPartOrderStatus = "O";
                }
                else if ((dataLine.dateReceived == "") && (iNoInvoiceRows > 0) || (int.Parse(dataLine.qtySupplied) < int.Parse(dataLine.qtyOrdered)))
                {
                    sPartOrderStatus = "O";
                }
                else if (int.Parse(dataLine.qtySupplied) >= int.Parse(dataLine.qtyOrdered))
                {
                    sPartOrderStatus = "R";
                }
                else
                {
                    sPartOrderStatus = "";
                }
            }

            // The local status is read for a check: the line is written only if the service sent
            // no last flag or the local status still equals it; otherwise it is reported as
            // USER_MODIFIED and left untouched.
            String sql = @"SELECT Part_ord_status FROM qtet WHERE Est_no = {0} and LnSeq = {1}";
            List<Dictionary<String, String>> rows = Database.select(AQQTETDatabase, sql, dataLine.quoteNr, dataLine.LineNo);
            String currentStatus = null;
            if (rows.Count == 1)
                currentStatus = rows[0]["Part_ord_status"];

            if (dataLineExtra["lastQuotePackageStatusFlag"] == null || currentStatus == dataLineExtra["lastQuotePackageStatusFlag"])
            {
                DateTime tmpDelDate = DateTime.Parse(poDate);

                // The remark is the supplier invoice number padded to 12 characters followed by
                // poDate as ddMMyyyy; for example, "INV1" gets eight spaces before the date
                // digits. Longer numbers are not cut.
                String deliveryNote = dataLine.supplierInvNr;
                deliveryNote = deliveryNote.PadRight(12) + tmpDelDate.ToString("ddMMyyyy");
                // A line already marked 'C' keeps that status. Part_ord_date gets poDate
                // unchanged, Part_trade gets partCost, Part_rec_qty gets qtySupplied and
                // Part_ord_cred gets the account code.
                sql = @"UPDATE qtet SET 
                            Remarks = '{6}',
                            Part_ord_status = IIF(Part_ord_status = 'C',Part_ord_status,'{3}'),
                            Part_ord_date = '{2}', 
                            Part_trade = {4}, 
                            Part_rec_qty = {5},
                            Part_ord_cred = '{7}'
                    WHERE Est_no = {0} and LnSeq = {1}";
                Database.update(AQQTETDatabase, sql, dataLine.quoteNr, dataLine.LineNo, poDate, sPartOrderStatus, dataLine.partCost, dataLine.qtySupplied, deliveryNote, dataLineExtra["accountCode"]);

                //~~~~~~~~~~~~~~ --- batch update ~~~~~~~~ -- 
                addQuotePackageStatusFlag(dataLine.poID, null, dataLineExtra["draftItemID"], sPartOrderStatus);
            }
            else
            {
                addQuotePackageStatusFlag(dataLine.poID, null, dataLineExtra["draftItemID"], "USER_MODIFIED");
            }
        }



        /// <summary>
        /// Core Function 
        /// </summary>
        public override void syncPurchaseOrders()
        {
            // Any exception stops the whole sync and is logged. Purchase orders already handled
            // keep their writes and their synced notice.
            try
            {
                // splits orders into chunks of multiple orders, per quote number
                // we iterate multiple times, because of performance reasons
                Dictionary<String, List<PartscheckSoap.PartscheckService.PurchaseOrderData_V2>> quote_POLines = new Dictionary<string, List<PartscheckSoap.PartscheckService.PurchaseOrderData_V2>>();

                // quote_POLines is declared outside this loop, so lines fetched for one waiting
                // order stay available to headers of later orders with the same poID.
                foreach (String po in PartscheckSoap.PCSoap.getWaitingPurchaseOrderList(this.hash))
                {
                    PartscheckSoap.PartscheckService.OrderData_V2 orderData = PartscheckSoap.PCSoap.getPurchaseOrders(this.hash, po);
                    foreach (PartscheckSoap.PartscheckService.PurchaseOrderData_V2 pod in orderData.PODataLines_V2)
                    {
                        if (quote_POLines.ContainsKey(pod.poID))
                        {
                            quote_POLines[pod.poID].Add(pod);
                        }
                        else
                        {
                            List<PartscheckSoap.PartscheckService.PurchaseOrderData_V2> podLines = new List<PartscheckSoap.PartscheckService.PurchaseOrderData_V2>();
                            podLines.Add(pod);
                            quote_POLines.Add(pod.poID, podLines);
                        }
                    }

                    foreach (PartscheckSoap.PartscheckService.PurchaseOrderHeader_V2 poh in orderData.POHeaderLines_V2)
                    {
                        // Headers with no lines are skipped and not reported as synced.
                        if (!quote_POLines.ContainsKey(poh.poID))
                            continue;
                        // Lines are written before the header because writePurchaseOrderHeader
                        // counts qtet lines with status 'R', which these writes set.
                        foreach (PartscheckSoap.PartscheckService.PurchaseOrderData_V2 item in quote_POLines[poh.poID])
                        {
                            writePurchaseOrderDataLine(poh, item, quote_POLines[poh.poID]);
                        }
                        writePurchaseOrderHeader(poh, quote_POLines[poh.poID]);
                        // Flushes this purchase order's flags before the synced notice, so each
                        // order's flags go out in their own packet.
                        sendQuotePackageStatusValues();

                        PartscheckSoap.PCSoap.purchaseOrderSynced(this.hash, poh.quoteNr);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.writeLine("Fatal Error: ", ErrorLevel.HIGH, ex);
            }
        }


        /// <summary>
        /// The override has an empty body, so calling it has no effect for this processor.
        /// </summary>
        public override void updateLineNumberItems()
        {
        }

        //---------------------//
        //Helper Functions
        //---------------------//
        protected String slice(double number)
        {
            // Truncates toward zero to two decimals through an int cast; for example, 12.349
            // becomes 1234.9, then 1234, then "12.34", and -1.239 becomes "-1.23".
            return (((int)(number * 100)) / 100.00).ToString();
        }



        // update QteTotal
        protected void updatePriceRollupsInAQ(String quoteNumber)
        {
            // Sums list and adjusted amounts over costed lines only. If this query or the QteTotal
            // query does not return exactly one row, nothing is written.
            String sql = @"select 
                                sum(Part_list) as eTotal,         
                                sum(Adj_part_amt) as aTotal
                            from qtet where Part_CC = 'Y' and Est_no = {0}; ";
            List<Dictionary<String, String>> rows = Database.select(AQQTETDatabase, sql, quoteNumber);
            if (rows.Count != 1)
                return;
            String eTotal = rows[0]["eTotal"];
            String aTotal = rows[0]["aTotal"];

            // The other E and A category amounts are added so the parts total can be combined with
            // them below.
            sql = @"select
                            (EAmt_Lbr + EAmt_FG + EAmt_Sub + EAmt_PM + EAmt_BM) as eSubTotal, 
                            (AAmt_Lbr + AAmt_FG + AAmt_Sub + AAmt_PM + AAmt_BM) as aSubTotal
                        FROM QteTotal 
                        WHERE EstNo = {0}";
            rows = Database.select(AQESTTOTDatabase, sql, quoteNumber);
            if (rows.Count != 1)
                return;
            String eSubTotal = rows[0]["eSubTotal"];
            String aSubTotal = rows[0]["aSubTotal"];


            sql = @"update QteTotal set   EAmt_Parts = {0},
                                            EAmt_Tax1 = {1},
                                            EAmt_Tax2 = {2},
                                            EAmt_Total = {3},

                                            AAmt_Parts = {4},
                                            AAmt_Tax1 = {5},
                                            AAmt_Tax2 = {6},
                                            AAmt_Total = {7}
                        WHERE EstNo = {8}";

            // For example, eTotal 100 and eSubTotal 50 give dTotal 150, so Tax1 is 150, Tax2 is 15
            // and Total is 165, each truncated by slice.
            double dTotal = double.Parse(eTotal) + double.Parse(eSubTotal);
            double aTotalP = double.Parse(aTotal) + double.Parse(aSubTotal);

            Database.update(
                AQESTTOTDatabase,
                sql,
                slice(double.Parse(eTotal)),   //ePart
                slice(dTotal),  //tax1
                slice(dTotal * 0.1),   //tax2 
                slice((dTotal * 0.1) + dTotal),    //total

                slice(double.Parse(aTotal)),   //ePart
                slice(aTotalP),  //tax1
                slice(aTotalP * 0.1),   //tax2 
                slice((aTotalP * 0.1) + aTotalP),   //total
                quoteNumber
            );

            // Both ovd amounts get the E total, computed the same way as EAmt_Total above.
            sql = @"update ovd set 
                                Est_amt = {0}, 
                                Est_total = {0} 
                        where Est_no = {1}";

            Database.update(
                AQQTEDatabase,
                sql,
                slice((dTotal * 0.1) + dTotal),   //total
                quoteNumber
            );
        }





        /// <summary>
        /// writeRemotePriceUpdates($estNo,$lineNo,$part,$partDescr,$qtyReq,$insurerPriceHandling,$costPrice,$priceCharged,$partRemarks)
        /// </summary>
        /// <param name="priceUpdate"></param>
        protected void writeRemotePriceUpdates(AQPriceUpdate priceUpdate)
        {
            // Uses the same check as purchase order lines: the line is written only when no last
            // flag was sent or the local status still equals it, and otherwise it is flagged
            // USER_MODIFIED.
            String sql = @"SELECT Part_ord_status FROM qtet WHERE Est_no = {0} and LnSeq = {1}";
            List<Dictionary<String, String>> rows = Database.select(AQQTETDatabase, sql, priceUpdate.quoteNumber, priceUpdate.lineNumber);
            String currentStatus = null;
            if (rows.Count == 1)
                currentStatus = rows[0]["Part_ord_status"];

            if (priceUpdate.lastQuotePackageStatusFlag == null || currentStatus == priceUpdate.lastQuotePackageStatusFlag)
            {
                String partTaxCode = null;
                String partTotalUnitPartPrice = null;
                String partTotalTradePrice = null;
                String partUnitPrice = null;

                // Only the exact text "0" selects tax code L, with total = list price × quantity
                // and unit price = list price. Anything else, such as "0.00", uses tax code T with
                // total = cost × quantity and unit = list × (1 + markup/100); for example, list
                // 100, markup 25, cost 70 and quantity 2 give a total of 140 and a unit price of
                // 125.
                if (priceUpdate.insurerMarkUp == "0")
                {
                    partTaxCode = "L";
                    partTotalUnitPartPrice = (double.Parse(priceUpdate.insurerListPrice) * int.Parse(priceUpdate.quantityRequested)).ToString();
                    partTotalTradePrice = partTotalUnitPartPrice;
                    partUnitPrice = priceUpdate.insurerListPrice;
                }
                else
                {
                    partTaxCode = "T";
                    partTotalUnitPartPrice = (double.Parse(priceUpdate.costPrice) * int.Parse(priceUpdate.quantityRequested)).ToString();
                    partTotalTradePrice = partTotalUnitPartPrice;
                    partUnitPrice = (double.Parse(priceUpdate.insurerListPrice) * (1 + double.Parse(priceUpdate.insurerMarkUp) / 100)).ToString();
                }

                //set the priceline contents
                sql = @"UPDATE qtet SET 
                                    Part_no = '{0}', 
                                    Part_Qty = {1}, 
                                    Part_list = {2}, 
                                    Adj_part_amt = {3}, 
                                    part_unit_list = {4},
                                    Part_trade = {8},
                                    Part_Remarks = '{9}', 
                                    Part_ord_status = IIF(Part_ord_status IS NULL OR Part_ord_status='','P', Part_ord_status),
                                    Part_tax_PC = IIF('{11}'='L',Part_tax_PC,{10}),
                                    Tax_code = '{11}'
                                where Est_no = {5} and LnSeq = {6}";
                Database.update(
                    AQQTETDatabase,
                    sql,
                    maxLengthString(priceUpdate.insurerPartNumber, 20),
                    priceUpdate.quantityRequested,
                    partTotalUnitPartPrice,
                    partTotalTradePrice,
                    partUnitPrice,
                    priceUpdate.quoteNumber,
                    priceUpdate.lineNumber,
                    maxLengthString(priceUpdate.partDescription, 50),
                    priceUpdate.costPrice,
                    priceUpdate.partRemarks,
                    priceUpdate.insurerMarkUp,
                    partTaxCode
                );

                // These calls pass poId as null, so switching from purchase order flags to price
                // flags flushes the earlier batch.
                addQuotePackageStatusFlag(null, priceUpdate.draftId, priceUpdate.draftItemId, "P");
            }
            else
            {
                addQuotePackageStatusFlag(null, priceUpdate.draftId, priceUpdate.draftItemId, "USER_MODIFIED");
            }
        }

        protected void writeRemotePriceUpdateNewLine(AQPriceUpdate priceUpdate)
        {
            // The next costed line number is the highest Part_cc_ln among this quote's costed
            // lines plus one, or 1 when there are none; for example, a highest of 7 gives 8.
            String sql = @"SELECT IIF(MAX(Part_cc_ln) IS NULL, 0, MAX(Part_cc_ln)) + 1 as partCCLn from qtet where Part_CC = 'Y' and Est_no = {0}";
            List<Dictionary<String, String>> rows = Database.select(AQQTETDatabase, sql, priceUpdate.quoteNumber);
            String partCCLn = rows[0]["partCCLn"];

            String partTaxCode = null;
            String partTotalUnitPartPrice = null;
            String partTotalTradePrice = null;
            String partUnitPrice = null;
            // Prices are worked out the same way as in writeRemotePriceUpdates, with no check
            // against a local status because the line is new.
            if (priceUpdate.insurerMarkUp == "0")
            {
                partTaxCode = "L";
                partTotalUnitPartPrice = (double.Parse(priceUpdate.insurerListPrice) * int.Parse(priceUpdate.quantityRequested)).ToString();
                partTotalTradePrice = partTotalUnitPartPrice;
                partUnitPrice = priceUpdate.insurerListPrice;
            }
            else
            {
                partTaxCode = "T";
                partTotalUnitPartPrice = (double.Parse(priceUpdate.costPrice) * int.Parse(priceUpdate.quantityRequested)).ToString();
                partTotalTradePrice = partTotalUnitPartPrice;
                partUnitPrice = (double.Parse(priceUpdate.insurerListPrice) * (1 + double.Parse(priceUpdate.insurerMarkUp) / 100)).ToString();
            }

            // New lines are fixed as costed ('Y'), Supp_no 0, status P and Part_ass 'Y'.
            // Part_ord_cred gets the account code, Part_trade the cost price and Part_tax_PC the
            // markup, even for tax code L.
            sql = @"INSERT INTO qtet 
                                (Part_CC,   Supp_no,  Tax_code,     Part_ord_Status,    Part_ass,
                                    Est_no,     Desp,       Part_no,
                                    Part_Qty,   Part_list,  Adj_part_amt, 
                                    part_unit_list,     Part_cc_ln,     Part_ord_cred, 
                                    Part_trade, Part_tax_PC) 
                            VALUES 
                                ('Y',0,'{10}','P','Y',
                                    {0},'{1}','{2}',
                                    {3}, {4}, {5},
                                    {6}, {7}, '{8}',
                                    {9},{11})";
            Database.insert(
                AQQTETDatabase,
                sql,
                priceUpdate.quoteNumber,
                maxLengthString(priceUpdate.partDescription, 50),
                maxLengthString(priceUpdate.insurerPartNumber, 20),
                priceUpdate.quantityRequested,
                partTotalUnitPartPrice,
                partTotalTradePrice,
                partUnitPrice,
                partCCLn,
                priceUpdate.accountCode,
                priceUpdate.costPrice,
                partTaxCode,
                priceUpdate.insurerMarkUp
            );

            // Looks up the LnSeq the database assigned to the new row through its Part_cc_ln.
            // rows[0] throws if no row matches.
            sql = "SELECT LnSeq from qtet where Part_cc_ln = {0} and Est_no = {1}";
            rows = Database.select(AQQTETDatabase, sql, partCCLn, priceUpdate.quoteNumber);

            //set up all new items 6.0
            PartscheckSoap.PCSoap.updateNewItemLineNo(hash, priceUpdate.draftItemId, rows[0]["LnSeq"]);

            addQuotePackageStatusFlag(null, priceUpdate.draftId, priceUpdate.draftItemId, "P");
        }



        // MAIN FUNCTION 
        public override void mergePriceUpdates()
        {
            // Exceptions here are not caught, so a failed fetch or write stops the merge and
            // leaves any buffered flags unsent.
            List<PartscheckSoap.PartscheckService.PriceUpdate> priceUpdates = PartscheckSoap.PCSoap.fetchAllPriceUpdates(this.hash).ToList();
            if (priceUpdates.Count == 0)
                return;

            List<String> quotesToUpdate = new List<String>();
            foreach (PartscheckSoap.PartscheckService.PriceUpdate priceUpdateQuote in priceUpdates)
            {
                AQPriceUpdate priceUpdate = new AQPriceUpdate(priceUpdateQuote);
                // A LineNo of -1 marks a new line; any other value updates that LnSeq. Non-numeric
                // text throws.
                if (int.Parse(priceUpdateQuote.LineNo) == -1)
                    writeRemotePriceUpdateNewLine(priceUpdate);
                else
                    writeRemotePriceUpdates(priceUpdate);

                if (!quotesToUpdate.Contains(priceUpdateQuote.quoteNr))
                    quotesToUpdate.Add(priceUpdateQuote.quoteNr);
            }
            // Flags are flushed before the rollups, so the service gets them even if a rollup
            // throws.
            sendQuotePackageStatusValues();

            // Each affected quote is totalled once, after all its lines are written, so the sums
            // include every update.
            foreach (String quoteToUpdate in quotesToUpdate)
                updatePriceRollupsInAQ(quoteToUpdate);
        }

        protected String clean(String value)
        {
            // Removes single quotes so the value can sit inside a quoted SQL literal; for example,
            // "it's" becomes "its". A null value throws.
            return value.Replace("'", "");
        }
    }
}
