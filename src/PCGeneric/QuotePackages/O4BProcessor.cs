/*
 * Connects a local Microsoft Access quotation database to the Partscheck SOAP service for one
 * account hash. Quote numbers come from the service, headers and lines are read from the
 * Quotations and Quotation Parts tables, purchase orders are written into Indents, and price
 * updates are written back into Quotation Parts. SQL is built by filling {n} placeholders in text.
 * Quoted text values go through escapeSql and several unquoted numbers through sqlNumber.
 * getDataLines first fills missing PItemNo values, and purchase orders and price updates later
 * refer to lines by that PItemNo.
 */
using EVVOVANDatabase;
using EVVOVANLib;
using EVVOVANTools;
using PartscheckSoap;
using PartscheckSoap.PartscheckService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PCGeneric.QuotePackages
{
    class O4BProcessor : BaseQuotePackageProcessor
    {
        public const int id = 11;
        /// <summary>
        /// Key under which the Access connection is registered in Database; every query in this
        /// class passes it.
        /// </summary>
        protected string database = "O4BDatabase";

        public O4BProcessor(string hash, string databasePath, string imagesPath, int maxImages)
            : base(hash)
        {
            this.imagesPath = imagesPath;
            this.maxImages = maxImages;
            // Registers the connection when the processor is built, so queries can only run after
            // construction.
            Database.add(database, new MSAccessDatabase(databasePath));
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside '...' in the SQL text, e.g. O'Brien
        /// becomes O''Brien. Non-string values, including null, are returned unchanged.
        /// </summary>
        private static object escapeSql(object value)
        {
            string text = value as string;
            if (text == null)
                return value;
            return text.Replace("'", "''");
        }

        /// <summary>
        /// Guards values that go into the SQL without quotes. It returns the trimmed text only if
        /// it parses as an invariant-culture decimal, so " 12.5 " gives "12.5" and "abc" throws
        /// FormatException. Non-string values pass through unchanged.
        /// </summary>
        private static object sqlNumber(object value)
        {
            string text = value as string;
            if (text == null)
                return value;
            text = text.Trim();
            decimal number;
            if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                throw new FormatException("Value is not a number: '" + text + "'");
            return text;
        }

        /// <summary>
        /// A failed service call is logged and gives an empty list, the same result as an empty or
        /// null list from the service.
        /// </summary>
        public override List<PCGeneric.Quote.BaseQuote> getQuotesToUpdate()
        {
            List<PCGeneric.Quote.BaseQuote> quotes = new List<PCGeneric.Quote.BaseQuote>();
            try
            {
                string[] quotesToUpdate = PCSoap.getList(this.hash);
                if (quotesToUpdate == null || quotesToUpdate.Length == 0)
                    return new List<PCGeneric.Quote.BaseQuote>();

                foreach (string quote in quotesToUpdate)
                {
                    quotes.Add(new PCGeneric.Quote.BaseQuote(quote));
                }
            }
            catch (Exception ex)
            {
                Debug.writeLine("Getting Quotes To Update Failed: " + ex.Message, ErrorLevel.MISSING, ex);
                return new List<PCGeneric.Quote.BaseQuote>();
            }
            return quotes;
        }

        /// <summary>
        /// Reports the given quote numbers back to the service as handled; errors are logged, not
        /// rethrown.
        /// </summary>
        public override void clearQuoteToUpdate(List<PCGeneric.Quote.BaseQuote> quotesToUpdate)
        {
            if (quotesToUpdate == null || quotesToUpdate.Count == 0)
                return;

            try
            {

                List<string> toClear = new List<string>();
                foreach (var quote in quotesToUpdate)
                {
                    toClear.Add(quote.getQuoteNumber());
                }
                PCSoap.clearList(this.hash, toClear.ToArray());
            }
            catch (Exception ex)
            {
                Debug.writeLine("Clearing list of quotes to update Failed: " + ex.Message, ErrorLevel.MISSING, ex);
            }
        }

        /// <summary>
        /// Valid only if exactly one Quotations row has this number; zero or duplicate rows both
        /// give false.
        /// </summary>
        public override bool isQuoteNumberValid(PCGeneric.Quote.BaseQuote quote)
        {
            string sql_getQuote = @"SELECT [Sales Order Number] from Quotations where [Sales Order Number] = '{0}'";
            List<Dictionary<string, string>> sel = Database.select(database, sql_getQuote, escapeSql(quote.getQuoteNumber()));
            return sel.Count == 1;
        }

        /// <summary>
        /// Throws unless exactly one Quotations row matches, so callers should check the quote
        /// number first.
        /// </summary>
        public override HeaderLines getHeaderLine(PCGeneric.Quote.BaseQuote quote)
        {
            string sql_quote = @"SELECT 
                                q.[Registration], 
                                q.[Make], 
                                q.[Model], 
                                q.[Body Type] as BodyType,
                                q.[Nb Doors] as BodyDoors,
                                q.[Colour], 
                                q.[VIN Number] as VIN, 
                                q.[MF Date] as makeMonthYear, 
                                q.[MF Year] as makeYear, 
                                q.[Transmission], 
                                q.[OwnersName],
                                q.[AssName] as EstimatorName,
                                q.[Claim No] as ClaimNo
                             FROM Quotations q
                             WHERE [Sales Order Number] = '{0}';";
            List<Dictionary<string, string>> sel = Database.select(database, sql_quote, escapeSql(quote.getQuoteNumber()));
            if (sel.Count != 1)
            {
                Debug.writeLine("Duplicate quote number found for quote number '" + quote + "'", ErrorLevel.CRITICAL);
                throw new Exception("Duplicate quote number found.");
            }

            var result = sel[0];

            HeaderLines header = new HeaderLines();
            header.localAppVersion = "O4B|v" + Config.getVersion();
            header.QuoteNo = quote.getQuoteNumber();
            header.VehColour = result["Colour"];
            header.VehTransmission = result["Transmission"];
            header.EstimatorName = result["EstimatorName"];
            header.ClaimNo = result["ClaimNo"];
            header.VehMake = result["Make"];
            header.VehModel = result["Model"];
            header.VehYear = result["makeYear"];
            header.VINNo = result["VIN"];
            header.CustName = result["OwnersName"];
            header.Rego = result["Registration"];
            header.VehBodyStyle = result["BodyType"];
            // makeMonthYear is reduced to its part before the first '/'.
            header.VehMonth = getVehicleMonth(result["makeMonthYear"]);

            // No source columns are read for these two fields, so they are sent empty.
            header.VehModelNo = "";
            header.VehSeries = "";

            return header;
        }

        /// <summary>
        /// Handles one or two parts only: "05/2010" gives "05", "2010" gives "2010", and "1/5/2010"
        /// gives "".
        /// </summary>
        protected string getVehicleMonth(string monthYear)
        {
            string[] split = monthYear.Split('/');
            if (split.Length == 2 || split.Length == 1)
                return split[0];
            return "";
        }

        /// <summary>
        /// The iif turns MAX over no rows into 0, and "0" is also returned if no row comes back, so
        /// callers can always parse the result.
        /// </summary>
        protected string getMaxPItemNo(string quoteNumber)
        {
            string sql_getMaxPItemNo = @"SELECT 
iif(MAX(PItemNo) is null, 0,MAX(PItemNo))  AS maxPItemNo
FROM [Quotation Parts]
where [Sales Order Number] = '{0}';";

            List<Dictionary<string, string>> result = Database.select(database, sql_getMaxPItemNo, escapeSql(quoteNumber));
            if (result.Count == 1)
                return result[0]["maxPItemNo"];
            return "0";
        }

        /// <summary>
        /// Gives lines with no PItemNo the value maxPItemNo + ItemNo. With max 5, rows with ItemNo
        /// 7 and 8 get 12 and 13, above every existing PItemNo for the quote.
        /// </summary>
        protected void updatePItemNos(string quoteNumber)
        {
            string maxPItemNo = getMaxPItemNo(quoteNumber);
            string sql_updateNewlyAdded = @"update [Quotation Parts] set PItemNo = ({1} + ItemNo) where [Sales Order Number] = '{0}' and PItemNo is null";
            Database.update(database, sql_updateNewlyAdded, escapeSql(quoteNumber), maxPItemNo);
        }

        /// <summary>
        /// filterPattern is not used here. Only lines with Qty above zero are returned, and PItemNo
        /// becomes the line number.
        /// </summary>
        public override DataLines[] getDataLines(PCGeneric.Quote.BaseQuote quote, string filterPattern)
        {
            // Runs before the select so newly added local rows already have a PItemNo to use as
            // LineNo.
            updatePItemNos(quote.getQuoteNumber());

            List<DataLines> dataLines = new List<DataLines>();
            string sql_quote = @"SELECT 
                                p.PItemNo,
                                p.Qty, 
                                p.PartType, 
                                p.Description, 
                                p.List, 
                                p.PartNo 
                            FROM [Quotation Parts] p
                            WHERE p.Qty > 0 and [Sales Order Number] = '{0}';";

            List<Dictionary<string, string>> sel = Database.select(database, sql_quote, escapeSql(quote.getQuoteNumber()));
            foreach (var result in sel)
            {
                DataLines dataLine = new DataLines();

                dataLine.QuoteNo = quote.getQuoteNumber();
                dataLine.LineNo = result["PItemNo"].Trim();
                // AddlQuoteNo is always "0" for this package.
                dataLine.AddlQuoteNo = "0";
                dataLine.LineQty = result["Qty"].Trim();
                dataLine.ItemType = result["PartType"].Trim();
                dataLine.Description = result["Description"].Trim();
                dataLine.TradePrice = result["List"].Trim();
                dataLine.PartNR = result["PartNo"].Trim();

                dataLines.Add(dataLine);
            }
            return dataLines.ToArray();
        }

        public override string getFileFilter(PCGeneric.Quote.BaseQuote quote)
        {
            return "*.*";
        }

        /// <summary>
        /// For each waiting purchase order, fetches its data and header lines, writes each data
        /// line into Indents under the quote's job, then tells the service that quote is synced.
        /// Any exception ends the whole run and is logged, while quotes already marked synced stay
        /// marked.
        /// </summary>
        public override void syncPurchaseOrders()
        {
            try
            {
                // Declared outside the loop, so lines collected for a poID accumulate over all
                // orders fetched in one run.
                Dictionary<string, List<PurchaseOrderData_V2>> poLines = new Dictionary<string, List<PurchaseOrderData_V2>>();
                List<string> purchaseOrders = PCSoap.getWaitingPurchaseOrderList(this.hash).ToList();
                foreach (string po in purchaseOrders)
                {
                    OrderData_V2 order = PCSoap.getPurchaseOrders(this.hash, po);
                    foreach (var dataLine in order.PODataLines_V2)
                    {
                        if (poLines.ContainsKey(dataLine.poID))
                        {
                            poLines[dataLine.poID].Add(dataLine);
                        }
                        else
                        {
                            List<PurchaseOrderData_V2> val = new List<PurchaseOrderData_V2>();
                            val.Add(dataLine);
                            poLines.Add(dataLine.poID, val);
                        }
                    }

                    foreach (var header in order.POHeaderLines_V2)
                    {
                        // Headers with no data lines are skipped and not marked as synced.
                        if (!poLines.ContainsKey(header.poID))
                            continue;
                        // Empty string when the quote has no single matching job.
                        string jobId = getJobId(header.quoteNr);
                        foreach (var dataline in poLines[header.poID])
                        {
                            writePurchaseOrderDataLine(jobId, header, dataline, poLines[header.poID]);
                        }
                        PCSoap.purchaseOrderSynced(this.hash, header.quoteNr);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.writeLine("Fatal Error: ", ErrorLevel.WARN, ex);
                return;
            }
        }

        /// <summary>
        /// Job number from the Jobs row joined to the quote; "" unless the join gives exactly one
        /// row.
        /// </summary>
        private string getJobId(string quoteNumber)
        {
            string sql_getQuote = @"Select j.jobNo
from [Quotations] q
inner join [Jobs] j on j.QuoteNo = q.[Sales Order Number]
where q.[Sales Order Number] = '{0}'";

            List<Dictionary<string, string>> sel = Database.select(database, sql_getQuote, escapeSql(quoteNumber));
            if (sel.Count == 1)
                return sel[0]["jobNo"];
            return "";
        }

        /// <summary>
        /// Looks up a quote line by PItemNo, which is the line number sent to the service. It
        /// returns null when there is none and the first row if there are several.
        /// </summary>
        protected Dictionary<string, string> getO4BQuoteLine(string quoteNumber, string lineNumber)
        {
            string sql_quoteLine = @"select ItemNo, List
from [Quotation Parts] 
where [Sales Order Number] = '{0}' and PItemNo = {1};";

            List<Dictionary<string, string>> sel = Database.select(database, sql_quoteLine, escapeSql(quoteNumber), sqlNumber(lineNumber));
            return sel.Count == 0 ? null : sel[0];
        }

        /// <summary>
        /// Skips with a critical log when the referenced quote line no longer exists.
        /// dataLine.partDescn must hold a JSON object with a partDescn key, or decoding or lookup
        /// throws and ends the sync.
        /// </summary>
        private void writePurchaseOrderDataLine(string jobId, PurchaseOrderHeader_V2 header, PurchaseOrderData_V2 dataLine, List<PurchaseOrderData_V2> dataLines)
        {
            var quoteLine = getO4BQuoteLine(header.quoteNr, dataLine.LineNo);
            if (quoteLine == null)
            {
                Debug.writeLine("No line '" + dataLine.LineNo + "' in quote '" + header.quoteNr + "' for purchase order '" + header.poNumber + "'", ErrorLevel.CRITICAL);
                return;
            }
            Dictionary<string, string> dataLineExtra = JSON.decode<Dictionary<string, string>>(dataLine.partDescn);

            // {3} fills both ItemNo and ParentItemNo, and {8} fills both OrigCost and Cost.
            string sql_insert = @"insert into Indents
(
[JobNo], [OrderDate], [OrderNo], [ItemNo], [Qty], 
[Description], [Supplier],  [PartNo], [OrigCost], [Cost],
[List], [Retail], [Ordered], [Supplied], [Sales Order Number],

[MarkUpToggle], [MarkUpRate], [MarkUpAmt], [Discount], [Tag],
[ParentItemNo], [InvoiceNo], [InvoiceDate], [TaxRate], [TaxCode],
[Processed], [GSTSelector], [GSTRate], [Reason for Credit], [Excl from Invoice],
[AcctOwner],[PItemNo]
)
values
(
'{0}','{1}','{2}',{3},{4},
'{5}','{6}','{7}',{8},{8},
{9},{10},{11},{12},'{13}',

0, 0, 0, 0, false,
{3}, null, null, 0.1, 'GST',
true, 0, 0.1, null, false,
true,{14});";

            // Ordered and Supplied are flags set when the quantity is above zero; a non-integer
            // quantity makes Int32.Parse throw.
            string ordered = "false";
            if (Int32.Parse(dataLine.qtyOrdered) > 0)
                ordered = "true";

            string supplied = "false";
            if (Int32.Parse(dataLine.qtySupplied) > 0)
                supplied = "true";

            // The quote line's List price is used for both List and Retail. Description and
            // supplier go through maxLengthString with a limit of 50.
            Database.insert(database, sql_insert, escapeSql(jobId), escapeSql(header.poDate), escapeSql(header.poNumber), quoteLine["ItemNo"], sqlNumber(dataLine.qtyOrdered),
                escapeSql(maxLengthString(dataLineExtra["partDescn"], 50)), escapeSql(maxLengthString(header.supplierID, 50)), escapeSql(dataLine.partNr), sqlNumber(dataLine.partCost), quoteLine["List"], quoteLine["List"], ordered, supplied, escapeSql(dataLine.quoteNr), sqlNumber(dataLine.LineNo));
        }

        /// <summary>
        /// Does nothing here; PItemNo values are filled by updatePItemNos when data lines are read.
        /// </summary>
        public override void updateLineNumberItems() { }

        /// <summary>
        /// Appends a new quote line from a service price update. It needs the quote's next ItemNo
        /// and next PItemNo; with max ItemNo 4 and max PItemNo 12 the row gets 5 and 13.
        /// </summary>
        protected void writeRemotePriceUpdateNewLine(O4B.O4BPriceUpdate priceUpdate)
        {
            string sql_getMaxItemNo = @"SELECT 
iif(MAX(ItemNo) is null, 0,MAX(ItemNo))  AS maxItemNo
FROM [Quotation Parts]
where [Sales Order Number] = '{0}';";

            List<Dictionary<string, string>> result = Database.select(database, sql_getMaxItemNo, escapeSql(priceUpdate.quoteNumber));
            // The MAX query always returns one row and the iif gives 0 for a quote with no parts,
            // so result[0] exists.
            string itemNo = (Int32.Parse(result[0]["maxItemNo"]) + 1).ToString();
            string pItemNo = (Int32.Parse(getMaxPItemNo(priceUpdate.quoteNumber)) + 1).ToString();

            string sql_insert = @"INSERT INTO [Quotation Parts]
                                ([Sales Order Number], ItemNo, PItemNo, Qty, PartType, [Description], PartNo, List)
                            VALUES
                                ('{0}', {1}, {2}, {3}, '{4}', '{5}', '{6}', {7});";

            Database.insert(database, sql_insert, escapeSql(priceUpdate.quoteNumber), itemNo, pItemNo, sqlNumber(priceUpdate.quantityRequested), escapeSql(priceUpdate.getPartType()), escapeSql(priceUpdate.partDescription), escapeSql(priceUpdate.insurerPartNumber), sqlNumber(priceUpdate.insurerListPrice));

            Debug.writeLine("New Line PItemNo: " + pItemNo, ErrorLevel.VERBOSE);
            // Sends the new PItemNo back against the draft item, so later updates for that line
            // can find it by line number.
            PCSoap.updateNewItemLineNo(this.hash, priceUpdate.draftItemId, pItemNo);
        }

        /// <summary>
        /// Overwrites the quote line whose PItemNo equals the update's line number. If none
        /// matches, nothing changes.
        /// </summary>
        protected void writeRemotePriceUpdates(O4B.O4BPriceUpdate priceUpdate)
        {
            string sql_priceUpdate = @"UPDATE [Quotation Parts]
                                SET
                                    Qty = {1},
                                    PartType = '{2}',
                                    [Description] = '{3}',
                                    PartNo = '{4}',
                                    List = {5}                                    
                            WHERE [PItemNo] = {0} AND [Sales Order Number] = '{6}';";

            Database.update(database, sql_priceUpdate, sqlNumber(priceUpdate.lineNumber), sqlNumber(priceUpdate.quantityRequested), escapeSql(priceUpdate.getPartType()), escapeSql(priceUpdate.partDescription), escapeSql(priceUpdate.insurerPartNumber), sqlNumber(priceUpdate.insurerListPrice), escapeSql(priceUpdate.quoteNumber));
        }

        /// <summary>
        /// A LineNo of -1 marks a line that does not exist locally yet; any other value updates the
        /// existing line. A non-integer LineNo throws, and updates after it are not applied.
        /// </summary>
        public override void mergePriceUpdates()
        {
            List<PriceUpdate> priceUpdates = PCSoap.fetchAllPriceUpdates(this.hash).ToList();
            if (priceUpdates.Count == 0)
                return;

            foreach (PriceUpdate priceUpdate in priceUpdates)
            {
                var update = new O4B.O4BPriceUpdate(priceUpdate);
                if (Int32.Parse(priceUpdate.LineNo) == -1)
                    writeRemotePriceUpdateNewLine(update);
                else
                    writeRemotePriceUpdates(update);
            }
        }
    }
}
