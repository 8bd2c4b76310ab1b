/*
 * Connects one client hash to a quoting program's own database and to the remote quote service.
 * The constructor registers that database under a name built from the hash, and every later query
 * goes through that name. setup compares the MD5 of the database layout file with the configured
 * digest. The quote numbers the service lists are then read into service header and part-line
 * objects. Price updates fetched from the service are written back into the quote's parts, either
 * as changes to an existing line or as a new line whose number is reported back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using PCGeneric.Quote;
using EVVOVANTools;
using EVVOVANLib;
using Database = EVVOVANLib.Database;

namespace PCGeneric.QuotePackages
{
    class QPProcessor : BaseQuotePackageProcessor
    {
        public const int id = 7;

        /// <summary>
        /// Registry name for this processor's database, set by the constructor to "qp" plus the
        /// hash; every query below passes it to Database.
        /// </summary>
        protected string database = "";

        public QPProcessor(string hash, string databasePath, string imagesPath, int maxImages)
            : base(hash)
        {
            this.imagesPath = imagesPath;
            this.maxImages = maxImages;
            // Prefixing the hash gives each client hash its own registry name, so processors for
            // different hashes address different entries.
            this.database = "qp" + hash;
            Database.add(this.database, new EVVOVANDatabase.PervasiveDatabase(databasePath));
        }

        #region Overrides of BaseQuotePackageProcessor

        /// <summary>
        /// Only run against the Quote Plus whose user.ddf (the layout of its database) matches the configured hash.
        /// </summary>
        public override bool setup()
        {
            // Both settings default to empty, so a missing path fails the File.Exists check below
            // and setup returns false.
            string ddfPath = Config.get("QuotePlus", "path", "");
            string ddfHash = Config.get("QuotePlus", "hash", "");

            if (!File.Exists(ddfPath))
            {
                Debug.writeLine("Quote Plus user.ddf not found at '" + ddfPath + "'", ErrorLevel.CRITICAL);
                return false;
            }

            string actualHash;
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(ddfPath))
            {
                // ToString writes the 16 digest bytes as dash-separated hex pairs; for example
                // 0x9E, 0x10 becomes "9E-10" and then "9E10". The result is 32 uppercase hex
                // digits.
                actualHash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
            }

            // The comparison ignores case, so a configured digest written in lowercase still
            // matches.
            if (!actualHash.Equals(ddfHash, StringComparison.OrdinalIgnoreCase))
            {
                Debug.writeLine("Quote Plus user.ddf '" + ddfPath + "' has changed (hash '" + actualHash + "', expected '" + ddfHash + "')", ErrorLevel.CRITICAL);
                return false;
            }

            return true;
        }

        public override List<BaseQuote> getQuotesToUpdate()
        {
            var ret = new List<BaseQuote>();
            try
            {
                // A null or empty reply and any exception all give an empty list, so the caller
                // sees "nothing to update" in each case; failures show only in the log.
                string[] quotesToUpdate = PartscheckSoap.PCSoap.getList(hash);

                if (quotesToUpdate == null || quotesToUpdate.Length == 0)
                    return new List<BaseQuote>();

                foreach (string quoteToUpdate in quotesToUpdate)
                {
                    ret.Add(new BaseQuote(quoteToUpdate));
                }
            }
            catch (Exception e)
            {
                Debug.writeLine("Getting Quotes To Update Failed: " + e.Message, ErrorLevel.ERROR, e);
                return new List<BaseQuote>();
            }
            return ret;
        }

        public override void clearQuoteToUpdate(List<BaseQuote> quotesToUpdate)
        {
            // With nothing to clear, no call is made to the service.
            if (quotesToUpdate == null || quotesToUpdate.Count == 0)
                return;

            try
            {
                PartscheckSoap.PCSoap.clearList(hash, quotesToUpdate.Select(quote => quote.getQuoteNumber()).ToArray());
            }
            catch (Exception e)
            {
                // A failed clear is only logged and not rethrown.
                Debug.writeLine("Clearing list of quotes to update Failed: " + e.Message, ErrorLevel.ERROR, e);
            }
        }

        public override bool isQuoteNumberValid(BaseQuote quote)
        {
            // The quote number is placed inside a quoted SQL literal, so it is escaped first; zero
            // matching rows and duplicate rows both make the quote invalid.
            var data = Database.select(database, "SELECT QuoteNo FROM Quotes WHERE QuoteNo = '{0}'", escapeSqlString(quote.getQuoteNumber()));
            return data.Count == 1;
        }

        public override PartscheckSoap.PartscheckService.HeaderLines getHeaderLine(BaseQuote quote)
        {
            var sql = @"SELECT QuoteNo, ClaimNo, Owner, Estimator, Rego, Make, Model, Body, Colour, VIN, BuildMonth, BuildYear
FROM Quotes
WHERE QuoteNo = '{0}'";

            // Only the first row is used, so the quote must exist; with no row, taking row 0
            // fails.
            var data = Database.select(database, sql, escapeSqlString(quote.getQuoteNumber()))[0];

            var hl = new PartscheckSoap.PartscheckService.HeaderLines();
            // If the configured version is "3.2", the tag sent is "QP|v3.2".
            hl.localAppVersion = "QP|v" + Config.getVersion();
            hl.QuoteNo = quote.getQuoteNumber();
            hl.ClaimNo = data["ClaimNo"];
            hl.CustName = data["Owner"];
            hl.EstimatorName = data["Estimator"];
            hl.Rego = data["Rego"];
            hl.VehMake = data["Make"];
            hl.VehModel = data["Model"];
            // Fields that have no column in the Quotes table are sent as empty strings.
            hl.VehModelNo = "";
            hl.VehSeries = "";
            hl.VehBodyStyle = data["Body"];
            hl.VehColour = data["Colour"];
            hl.VehTransmission = "";
            hl.VINNo = data["VIN"];
            hl.VehMonth = data["BuildMonth"];
            hl.VehYear = data["BuildYear"];

            return hl;
        }

        public override PartscheckSoap.PartscheckService.DataLines[] getDataLines(BaseQuote quote, string filterPattern)
        {
            var ret = new List<PartscheckSoap.PartscheckService.DataLines>();

            var sql = @"SELECT LineNo, Qty, PartType, Description, PartNo, ListPrice
FROM QuoteParts
WHERE QuoteNo = '{0}'
ORDER BY LineNo";

            // Rows come in LineNo order, so the lines are sent in the order they appear in the
            // quote.
            foreach (var dataLine in Database.select(database, sql, escapeSqlString(quote.getQuoteNumber())))
            {
                var dl = new PartscheckSoap.PartscheckService.DataLines();
                dl.QuoteNo = quote.getQuoteNumber();
                dl.AddlQuoteNo = "0";
                dl.LineNo = dataLine["LineNo"];
                dl.LineQty = dataLine["Qty"];
                dl.ItemType = dataLine["PartType"];
                // Leading and trailing spaces are stripped from the description and part number;
                // the other columns are passed as read.
                dl.Description = dataLine["Description"].Trim();
                dl.PartNR = dataLine["PartNo"].Trim();
                dl.TradePrice = dataLine["ListPrice"];

                ret.Add(dl);
            }
            return ret.ToArray();
        }

        public override string getFileFilter(BaseQuote quote)
        {
            // Wildcard for the quote's files; for quote "1234" it is "1234_*", which matches names
            // such as "1234_front.jpg".
            return quote.getQuoteNumber() + "_*";
        }

        public override void syncPurchaseOrders()
        {
        }

        public override void updateLineNumberItems()
        {
        }

        public override void mergePriceUpdates()
        {
            List<PartscheckSoap.PartscheckService.PriceUpdate> priceUpdates = PartscheckSoap.PCSoap.fetchAllPriceUpdates(hash).ToList();
            if (priceUpdates.Count == 0) return;
            foreach (PartscheckSoap.PartscheckService.PriceUpdate pu in priceUpdates)
            {
                var priceUpdate = new QP.QPPriceUpdate(pu);
                // A LineNo of -1 marks a part to add; any other number updates that line.
                // int.Parse throws on a non-numeric LineNo, which ends the loop and leaves later
                // updates unwritten.
                if (int.Parse(pu.LineNo) == -1)
                    writeRemotePriceUpdateNewLine(priceUpdate);
                else
                    writeRemotePriceUpdates(priceUpdate);
            }
        }

        #endregion

        /// <summary>
        /// Doubles each single quote so the value stays inside its SQL string literal, for example
        /// it's becomes it''s. Null is returned unchanged.
        /// </summary>
        private string escapeSqlString(string value)
        {
            if (value == null) return null;
            return value.Replace("'", "''");
        }

        protected void writeRemotePriceUpdates(QP.QPPriceUpdate priceUpdate)
        {
            // Placeholders {0} to {6} follow the argument order in the call below. Text values are
            // quoted and escaped; numeric values are written unquoted.
            var sql = @"UPDATE QuoteParts SET
    Qty = {2},
    PartNo = '{3}',
    ListPrice = {4},
    RateAmount = {5},
    Remarks = '{6}'
WHERE QuoteNo = '{0}' and LineNo = {1}";

            Database.update(database, sql, escapeSqlString(priceUpdate.quoteNumber), int.Parse(priceUpdate.lineNumber), priceUpdate.quantityRequested, escapeSqlString(priceUpdate.insurerPartNumber), priceUpdate.insurerListPrice, priceUpdate.getRateAmount(), escapeSqlString(priceUpdate.partRemarks));
        }

        protected void writeRemotePriceUpdateNewLine(QP.QPPriceUpdate priceUpdate)
        {
            var data = Database.select(database, "SELECT COALESCE(MAX(LineNo), 0) + 1 AS newLineNo FROM QuoteParts WHERE QuoteNo = '{0}'", escapeSqlString(priceUpdate.quoteNumber));
            string lineNo = data[0]["newLineNo"];

            var sql = @"INSERT INTO QuoteParts
(QuoteNo, LineNo, Qty, PartType, Description, PartNo, ListPrice, RateAmount, Remarks)
VALUES ('{0}', {1}, {2}, '{3}', '{4}', '{5}', {6}, {7}, '{8}')";

            Database.insert(database, sql, escapeSqlString(priceUpdate.quoteNumber), lineNo, priceUpdate.quantityRequested, escapeSqlString(priceUpdate.itemType), escapeSqlString(priceUpdate.partDescription), escapeSqlString(priceUpdate.insurerPartNumber), priceUpdate.insurerListPrice, priceUpdate.getRateAmount(), escapeSqlString(priceUpdate.partRemarks));

            Debug.writeLine("New Line No: " + lineNo, ErrorLevel.VERBOSE);
            // The line number given to the new part is reported back against the update's draft
            // item id, so the service learns where that item was stored.
            PartscheckSoap.PCSoap.updateNewItemLineNo(hash, priceUpdate.draftItemId, lineNo);
        }
    }
}
