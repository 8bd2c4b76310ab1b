/*
 * Links a local quote package's Access databases to the web service. Queued quotes are read five
 * at a time, and their headers and filtered detail lines are built from the package tables.
 * Clearing the processed quotes marks them imported. Purchase orders, price updates and new line
 * numbers move between the service and the local tables, mostly by deleting any matching row
 * before inserting the fetched one. The constructor must run first, because it registers both
 * databases under the hash-based names that every query uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PCGeneric.Quote;
using PartscheckSoap.PartscheckService;
using EVVOVANLib;

namespace PCGeneric.QuotePackages
{
    class PPGProcessor : BaseQuotePackageProcessor
    {
        public const int id = 3;

        /// <summary>
        /// Registered database names and file paths; the names are the keys passed to each Database
        /// call.
        /// </summary>
        protected string PPGDatabase = "", PPGDatabasePath = "";
        protected string PCDatabase = "", PCDatabasePath = "";

        /// <summary>
        /// Registers two databases: the package file at databasePath and Partscheck.mdb in the same
        /// directory. For example, databasePath dir\quotes.mdb gives dir\Partscheck.mdb. Suffixing
        /// both names with hash gives each hash its own pair of names.
        /// </summary>
        public PPGProcessor(String hash, String databasePath, String imagesPath, int maxImages)
            : base(hash)
        {
            this.imagesPath = imagesPath;
            this.maxImages = maxImages;

            this.PPGDatabase = "ppg" + hash;
            this.PPGDatabasePath = databasePath;
            Database.add(PPGDatabase, new EVVOVANDatabase.MSAccessDatabase(this.PPGDatabasePath));

            this.PCDatabase = "pc" + hash;
            Database.add(PCDatabase, new EVVOVANDatabase.MSAccessDatabase(System.IO.Path.GetDirectoryName(databasePath) + System.IO.Path.DirectorySeparatorChar + "Partscheck.mdb"));
            
        }

        /// <summary>
        /// Returns up to five queued quotes whose isImported is 0 or 2, lowest quoteNr first,
        /// pairing each number with its status string.
        /// </summary>
        public override List<BaseQuote> getQuotesToUpdate()
        {
            List<BaseQuote> quotes = new List<BaseQuote>();
            List<Dictionary<string, string>> onlineQuotes = new List<Dictionary<string, string>>();

            string sql = "SELECT TOP 5 quoteNr, isImported FROM PartsCheckQueue WHERE isImported=0 OR isImported=2 ORDER BY quoteNr";

            try
            {
                onlineQuotes = Database.select(PCDatabase, sql);
            }
            catch (Exception e)
            {
                // A failed query is logged and ends the method with an empty list instead of an
                // exception.
                EVVOVANTools.Debug.writeLine("Failed accessing database '" + this.PCDatabasePath + "' ", EVVOVANTools.ErrorLevel.error, e);
                return quotes;
            }

            foreach (Dictionary<string, string> onlineQuote in onlineQuotes)
            {
                quotes.Add(
                    new PPGQuote(
                        onlineQuote["quoteNr"],
                        onlineQuote["isImported"]
                    )
                );
            }

            return quotes;
        }

        /// <summary>
        /// Marks the given quotes imported (isImported = 1), so getQuotesToUpdate no longer selects
        /// them; database errors are logged, not thrown.
        /// </summary>
        public override void clearQuoteToUpdate(List<BaseQuote> quotesToUpdate)
        {
            // An empty list returns early, which also keeps the statement from ending in an empty
            // IN ().
            if (quotesToUpdate.Count < 1) return;

            List<String> quoteNumberList = new List<String>();
            foreach (BaseQuote quote in quotesToUpdate)
            {
                quoteNumberList.Add(
                    quote.getQuoteNumber()
                );
            }

            // Numbers are joined unquoted; for example, quotes 101 and 102 give IN (101, 102).
            string sql = "UPDATE PartsCheckQueue SET PartsCheckQueue.isImported = 1 WHERE quoteNr IN (" + string.Join(", ", quoteNumberList.ToArray()) + ")";
            try
            {
                Database.update(PCDatabase, sql);
            }
            catch (Exception e)
            {
                EVVOVANTools.Debug.writeLine("Failed accessing database '" + this.PCDatabasePath + "' ", EVVOVANTools.ErrorLevel.error, e);
            }
        }

        /// <summary>
        /// Valid only when exactly one QuoteHeader row has this number; zero or several rows both
        /// give false, and query errors propagate to the caller.
        /// </summary>
        public override bool isQuoteNumberValid(BaseQuote quote)
        {
            string sql = @"SELECT 
                                QuoteHeader.QuoteNo
                            FROM (QuoteHeader)
                            WHERE QuoteNo=" + quote.getQuoteNumber();

            List<Dictionary<string, string>> ppgQuotes = Database.select(PPGDatabase, sql);

            return (ppgQuotes.Count == 1);
        }

        /// <summary>
        /// Builds the header sent for a quote from its QuoteHeader row plus the quoting employee's
        /// name; the LEFT JOIN keeps the quote even when no employee code matches.
        /// </summary>
        public override HeaderLines getHeaderLine(BaseQuote quote)
        {
            string sql = @"SELECT 
                                QuoteHeader.QuoteNo, 
                                QuoteHeader.VehMonth, 
                                QuoteHeader.VehYear, 
                                QuoteHeader.VehMake, 
                                QuoteHeader.VehModel, 
                                QuoteHeader.VehSeries, 
                                QuoteHeader.VehBodyStyleCode, 
                                QuoteHeader.VehTransmission, 
                                QuoteHeader.VehModelNo, 
                                QuoteHeader.VehColour, 
                                QuoteHeader.ChassisNo,
                                QuoteHeader.ClaimNo,  
                                Employees.Name as EmpName, 
                                QuoteHeader.CustName, 
                                QuoteHeader.Rego 
                            FROM (QuoteHeader) 
                            LEFT JOIN Employees ON Employees.EmployeeCode = QuoteHeader.QuotedByCode 
                            WHERE QuoteNo=" + quote.getQuoteNumber();

            List<Dictionary<string, string>> ppgQuotes = Database.select(PPGDatabase, sql);
            // Any row count other than one, zero included, is logged as a warning and thrown.
            if (ppgQuotes.Count != 1)
            {
                EVVOVANTools.Debug.writeLine("Duplicate quote number found for quote number '" + quote + "'",
                                            EVVOVANTools.ErrorLevel.warn);
                throw new Exception("Duplicate quote number found.");
            }

            Dictionary<string, string> dict = ppgQuotes[0];
            // The cast needs the PPGQuote built by getQuotesToUpdate; a plain BaseQuote throws
            // InvalidCastException here.
            PPGQuote ppgQuote = (PPGQuote)quote;

            HeaderLines headerLine = new HeaderLines();
            String importStatus = "";
            // The queue status picks the version tag: "0" gives "PPG BM|v" plus the version, "2"
            // appends "|auto" to that, and any other status sends the bare version.
            switch (ppgQuote.getImportStatus()) {
                case "0":
                    importStatus = "PPG BM|v" + EVVOVANTools.Config.getVersion();
                    break;
                case "2":
                    importStatus = "PPG BM|v" + EVVOVANTools.Config.getVersion()  + "|auto";
                    break;
                default:
                    importStatus = EVVOVANTools.Config.getVersion();
                    break;
            }
            headerLine.localAppVersion = importStatus;
            headerLine.QuoteNo = ppgQuote.getQuoteNumber();
            // Some columns map to differently named header fields, such as VehBodyStyleCode to
            // VehBodyStyle and ChassisNo to VINNo; a missing column key throws
            // KeyNotFoundException.
            headerLine.VehMonth = dict["VehMonth"];
            headerLine.VehYear = dict["VehYear"];
            headerLine.VehMake = dict["VehMake"];
            headerLine.VehModel = dict["VehModel"];
            headerLine.VehSeries = dict["VehSeries"];
            headerLine.VehBodyStyle = dict["VehBodyStyleCode"];
            headerLine.VehTransmission = dict["VehTransmission"];
            headerLine.VehModelNo = dict["VehModelNo"];
            headerLine.VehColour = dict["VehColour"];
            headerLine.VINNo = dict["ChassisNo"];
            headerLine.ClaimNo = dict["ClaimNo"];
            headerLine.EstimatorName = dict["EmpName"];
            headerLine.CustName = dict["CustName"];
            headerLine.Rego = dict["Rego"];

            return headerLine;
        }

        /// <summary>
        /// Returns the quote's detail lines whose ItemType is in filterPattern, or null when the
        /// query fails, so callers must handle null as well as an empty array.
        /// </summary>
        public override DataLines[] getDataLines(BaseQuote quote, String filterPattern)
        {
            List<Dictionary<String, String>> ppgDataDicts;
            try
            {
                // filterPattern is inserted verbatim inside IN (...), so it must already be a
                // comma-separated list of SQL values.
                string sql = @"SELECT 
                                QuoteNo, 
                                LineNo, 
                                AddlQuoteNo, 
                                HoursQuoted, 
                                ItemType, 
                                Description, 
                                PricePUnit, 
                                PartNumber 
                            FROM QuoteDetails 
                            WHERE QuoteNo = " + quote.getQuoteNumber() + " AND ItemType IN (" + filterPattern + ")";
                ppgDataDicts = Database.select(PPGDatabase, sql);
            }
            catch (Exception e)
            {
                EVVOVANTools.Debug.writeLine("Cannot access database '" + this.PPGDatabasePath + "' ", e);
                return null;
            }


            List<DataLines> dataLines = new List<DataLines>();
            foreach (Dictionary<String, String> dict in ppgDataDicts)
            {
                DataLines dataLine = new DataLines();
                dataLine.QuoteNo = quote.getQuoteNumber();
                dataLine.AddlQuoteNo = dict["AddlQuoteNo"];
                dataLine.Description = dict["Description"];
                dataLine.ItemType = dict["ItemType"];
                dataLine.LineNo = dict["LineNo"];
                // HoursQuoted fills LineQty, and PricePUnit fills TradePrice.
                dataLine.LineQty = dict["HoursQuoted"];
                dataLine.PartNR = dict["PartNumber"];
                dataLine.TradePrice = dict["PricePUnit"];
                dataLines.Add(dataLine);
            }

            return dataLines.ToArray();
        }

        /// <summary>
        /// Matches files whose names start with the quote number and an underscore; for example,
        /// quote 123 gives 123_*.
        /// </summary>
        public override String getFileFilter(BaseQuote quote)
        {
            return quote.getQuoteNumber() + "_*";
        }


        /// <summary>
        /// Replaces any stored copy of a purchase order header. The delete by poID makes a resync
        /// insert fresh values rather than add a second row for the same order.
        /// </summary>
        private void writeRemotePurchaseOrderHeader(PurchaseOrderHeader_V2 header)
        {
            Database.delete(PCDatabase, "DELETE FROM PartsCheckPO WHERE poID_PK = {0}", header.poID);

            // New rows are flagged syncMe = 1 with a NULL sync time; poID is the only value left
            // unquoted.
            string formattedSql = @"INSERT INTO PartsCheckPO
                                    (poID_PK, quoteNr, poNumber, poDate, isCredit, poStatusDescn, supplierID, clientName, clientABN, clientStreet, clientSuburb, clientPostCode, clientContactPh, clientContactFax, clientContactEmail, stateDescn, countryDescn, poTotValueCost, poTotValueRetail, syncMe, syncMeDateTime) 
                                VALUES
                                    ({0}, '{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}', '{8}', '{9}', '{10}', '{11}', '{12}', '{13}', '{14}', '{15}', '{16}', '{17}', '{18}', 1, NULL)";

            Database.insert(
                PCDatabase,
                formattedSql,
                header.poID,
                header.quoteNr,
                header.poNumber,
                header.poDate,
                header.isCredit,
                header.poStatusDescn,
                header.supplierID,
                header.clientName,
                header.clientABN,
                header.clientStreet,
                header.clientSuburb,
                header.clientPostCode,
                header.clientContactPh,
                header.clientContactFax,
                header.clientContactEmail,
                header.stateDescn,
                header.countryDescn,
                header.poTotalValueCost,
                header.poTotalValueRetail
            );
        }

        /// <summary>
        /// Rewrites an existing item row in place, matched by poItemID. Unlike the insert path, it
        /// leaves poQty_Credited untouched and adds no row when none matches.
        /// </summary>
        private void updateRemotePurchaseOrderDataLine(PurchaseOrderData_V2 dataLine)
        {
            string formattedSql = @"UPDATE PartsCheckPO_Item SET 
                                    poID_FK = '{0}', 
                                    quoteNr = '{1}', 
                                    poNumber = '{2}', 
                                    partDescn = '{3}', 
                                    partNr = '{4}', 
                                    LineNo = '{5}', 
                                    dateSent = '{6}',
                                    dateReceived = '{7}', 
                                    supplierInvNr = '{8}', 
                                    supplierCreditNr = '{9}',
                                    supplierPartNr = '{10}', 
                                    partCost = '{11}', 
                                    partRetail = '{12}', 
                                    poItemID = '{13}',
                                    poQty_Ordered = '{14}', 
                                    poQty_Received = '{15}' 
                            WHERE poItemID = '{16}'";

            // poItemID_PK is passed twice: once to set poItemID ({13}) and once for the WHERE
            // placeholder ({16}).
            Database.update(
                PCDatabase,
                formattedSql,
                dataLine.poID,
                dataLine.quoteNr,
                dataLine.poNumber,
                dataLine.partDescn,
                dataLine.partNr,
                dataLine.LineNo,
                dataLine.dateSent,
                dataLine.dateReceived,
                dataLine.supplierInvNr,
                dataLine.supplierCreditNr,
                dataLine.supplierPartNr,
                dataLine.partCost,
                dataLine.partRetail,
                dataLine.poItemID_PK,
                dataLine.qtyOrdered,
                dataLine.qtySupplied,
                dataLine.poItemID_PK
            );
        }

        /// <summary>
        /// Replaces an item row by deleting on poItemID and reinserting all 17 columns,
        /// poQty_Credited included.
        /// </summary>
        private void writeRemotePurchaseOrderDataLine(PurchaseOrderData_V2 dataLine)
        {
            Database.delete(PCDatabase, "DELETE FROM PartsCheckPO_Item WHERE poItemID = '{0}'", dataLine.poItemID_PK);
            string formattedSql = @"INSERT INTO PartsCheckPO_Item
                                (poID_FK, quoteNr, poNumber, partDescn, partNr, LineNo, dateSent, dateReceived, supplierInvNr, supplierCreditNr, supplierPartNr, partCost, partRetail, poItemID, poQty_Ordered, poQty_Received, poQty_Credited)
                             VALUES
                                ({0}, '{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}', '{8}', '{9}', '{10}', '{11}', '{12}', '{13}', '{14}', '{15}', '{16}')";

            Database.insert(
                PCDatabase,
                formattedSql,
                dataLine.poID,
                dataLine.quoteNr,
                dataLine.poNumber,
                dataLine.partDescn,
                dataLine.partNr,
                dataLine.LineNo,
                dataLine.dateSent,
                dataLine.dateReceived,
                dataLine.supplierInvNr,
                dataLine.supplierCreditNr,
                dataLine.supplierPartNr,
                dataLine.partCost,
                dataLine.partRetail,
                dataLine.poItemID_PK,
                dataLine.qtyOrdered,
                dataLine.qtySupplied,
                dataLine.qtyCredited
            );
        }

        /// <summary>
        /// Headers are written before lines, and the service is told the quote is synced only after
        /// every write returns; any exception skips that acknowledgement.
        /// </summary>
        private void processRemotePurchaseOrder(string quoteNumber)
        {
            OrderData_V2 orderData = PartscheckSoap.PCSoap.getPurchaseOrders(hash, quoteNumber);

            foreach (PurchaseOrderHeader_V2 header in orderData.POHeaderLines_V2)
                writeRemotePurchaseOrderHeader(header);

            foreach (PurchaseOrderData_V2 dataLine in orderData.PODataLines_V2)
            {
                // A credited quantity of exactly "-999" sends the line to the in-place update; any
                // other value deletes and reinserts it.
                if (dataLine.qtyCredited == "-999")
                    updateRemotePurchaseOrderDataLine(dataLine);
                else
                    writeRemotePurchaseOrderDataLine(dataLine);
            }

            PartscheckSoap.PCSoap.purchaseOrderSynced(hash, quoteNumber);
        }

        /// <summary>
        /// Replaces any stored price update with the same draftItemID_fPK, inserting it with
        /// localIsSynced = 0 and a NULL sync time.
        /// </summary>
        private void writeRemotePriceUpdate(PriceUpdate priceUpdate)
        {
            Database.delete(PCDatabase, "DELETE FROM PartsCheckPriceUpdate WHERE draftItemID_fPK = {0}", priceUpdate.draftItemID_fPK);

            string sql = @"INSERT INTO PartsCheckPriceUpdate
                                    (quoteNr, draftID_fPK, draftItemID_fPK, insPartNr, insListPrice, insMarkup, LineNo, localIsSynced, localIsSynctedDateTime, QtyRequested, QtyQuoted, partDescn)
                                VALUES
                                    ({0}, '{1}', '{2}', '{3}', '{4}', '{5}', '{6}', 0, NULL, '{7}', '{8}', '{9}')";
            Database.insert(
                PCDatabase,
                sql,
                priceUpdate.quoteNr,
                priceUpdate.draftID_fPK,
                priceUpdate.draftItemID_fPK,
                priceUpdate.insPartNr,
                priceUpdate.insListPrice,
                priceUpdate.insMarkup,
                priceUpdate.LineNo,
                priceUpdate.QtyRequested,
                priceUpdate.QtyQuoted,
                priceUpdate.partDescn
            );
        }

        /// <summary>
        /// Processes each quote number the service lists as waiting, in list order; an exception in
        /// one quote stops the remaining ones.
        /// </summary>
        public override void syncPurchaseOrders()
        {
            List<string> purchaseOrders = PartscheckSoap.PCSoap.getWaitingPurchaseOrderList(hash).ToList<String>();

            if (purchaseOrders.Count == 0) return;

            foreach (string quoteNumber in purchaseOrders)
                processRemotePurchaseOrder(quoteNumber);

        }

        /// <summary>
        /// Pushes each locally recorded new line number to the service and deletes the local row
        /// only after that call returns, so a failing call leaves that row and the later ones in
        /// the table.
        /// </summary>
        public override void updateLineNumberItems()
        {
            List<Dictionary<string, string>> newItems = Database.select(PCDatabase, "SELECT draftItemID_fPK, LineNo FROM PartsCheckNewItemLineNo");

            foreach (Dictionary<string, string> row in newItems)
            {
                PartscheckSoap.PCSoap.updateNewItemLineNo(this.hash, row["draftItemID_fPK"], row["LineNo"]);

                Database.delete(PCDatabase, "DELETE FROM PartsCheckNewItemLineNo WHERE draftItemID_fPK = {0}", row["draftItemID_fPK"]);
            }
        }

        /// <summary>
        /// Copies every price update the service returns into the local table, each replacing any
        /// earlier row for the same draft item.
        /// </summary>
        public override void mergePriceUpdates()
        {
            List<PriceUpdate> priceUpdates = PartscheckSoap.PCSoap.fetchAllPriceUpdates(this.hash).ToList<PriceUpdate>();

            if (priceUpdates.Count == 0)
                return;

            foreach (PriceUpdate priceUpdate in priceUpdates)
                writeRemotePriceUpdate(priceUpdate);
        }
    }
}
