/*
 * Links one client hash to a Firebird quoting database and a remote SOAP service, and moves quote
 * data between them. The remote side supplies the quote numbers to send, and clearQuoteToUpdate
 * hands those numbers back. isQuoteNumberValid, getHeaderLine and getDataLines each read an
 * active, unarchived quote by its number, zero-padded to seven digits, and uploadImages sends
 * photos from that quote's folder. mergePriceUpdates runs the other way and writes each remote
 * price update into QUOTE_ITEM, either as a change to an existing line or as a new line. Every
 * query goes through the connection the constructor registers under a name built from the hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PCGeneric.Quote;
using EVVOVANTools;
using EVVOVANLib;
using Database = EVVOVANLib.Database;
using System.IO;
using System.Globalization;

namespace PCGeneric.QuotePackages
{
    class VQSIGENProcessor : BaseQuotePackageProcessor
    {
        public const int id = 8;

        /// <summary>
        /// Name of the registered connection, set once in the constructor; every query passes it to
        /// Database so calls reach this hash's database.
        /// </summary>
        protected string database = "";

        
        public VQSIGENProcessor(string hash, string databasePath, string imagesPath, int maxImages)
            : base(hash)
        {
            this.imagesPath = imagesPath;
            this.maxImages = maxImages;
            // Prefixing the hash gives each hash its own connection name, e.g. hash "abc"
            // registers "vqsigenabc".
            database = "vqsigen" + hash;
            // Registration has to happen here, before any other method, because all of them look
            // the connection up by this name.
            Database.add(database, new EVVOVANDatabase.FireBirdDatabase(databasePath, "SYSDBA", "<firebird-password>"));
        }

        #region Overrides of BaseQuotePackageProcessor


        /// <summary>
        /// Asks the remote service which quote numbers need sending and wraps each one in a
        /// BaseQuote. A null or empty reply and any exception all give an empty list, so a failed
        /// fetch looks the same as having nothing to do; the error is only logged.
        /// </summary>
        public override List<BaseQuote> getQuotesToUpdate()
        {
            var ret = new List<BaseQuote>();
            try
            {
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

        /// <summary>
        /// Sends the numbers of the given quotes back to the service so it can clear them from its
        /// list. A null or empty list makes no remote call, and failures are logged but not
        /// rethrown.
        /// </summary>
        public override void clearQuoteToUpdate(List<BaseQuote> quotesToUpdate)
        {
            if (quotesToUpdate == null || quotesToUpdate.Count == 0)
            {
                return;
            }
            try
            {
                var quotesList = new List<string>();
                foreach (var quote in quotesToUpdate)
                {
                    quotesList.Add(quote.getQuoteNumber());
                }

                PartscheckSoap.PCSoap.clearList(hash, quotesList.ToArray());
            }
            catch (Exception e)
            {
                Debug.writeLine("Clearing list of quotes to update Failed: " + e.Message, ErrorLevel.ERROR, e);
            }
        }

        /// <summary>
        /// Valid when at least one active, unarchived header matches. The number is zero-padded to
        /// seven digits first, e.g. "4521" becomes "0004521", and single quotes are doubled before
        /// it goes into the '{0}' literal.
        /// </summary>
        public override bool isQuoteNumberValid(BaseQuote quote)
        {
            var sql = @"SELECT 
                                qh.QUH_NUMBER 
                            FROM QUOTE_HEADER qh 
                            where qh.QUH_ACTIVE = 1 and qh.QUH_ARCHIVED = 0 and qh.QUH_NUMBER = '{0}'";

            var data = EVVOVANLib.Database.select(database, sql, escapeSqlString(quote.getQuoteNumber().PadLeft(7, '0')));
            return data.Count != 0;
        }

        public override PartscheckSoap.PartscheckService.HeaderLines getHeaderLine(BaseQuote quote)
        {
            // Inner joins pull in customer, assessor and vehicle details, so a quote missing any
            // joined row, such as its colour or assessor, returns no rows. COALESCE turns a
            // missing built date into empty month and year.
            var sql = @"SELECT 
    coalesce(QUB_CLAIM_NO,'') as claimNumber,
    (c.CUS_FIRST_NAME || ' ' || c.CUS_LAST_NAME) as customerName,
    (a.ASS_FIRST_NAME || ' ' || a.ASS_LAST_NAME) estimator,
    qh.QUH_NUMBER as quoteNumber,
    qv.QUV_REGO_NO as vehicleRegistration,
    bt.BYT_NAME as vehicleBodyStyle,
    vc.VCR_NAME as vehicleColour,
    vm.VEH_NAME as vehicleMake,
    vmo.VEM_NAME as vehicleModel,
    '' as vehicleModelNumber,
    coalesce(extract(MONTH from qv.QUV_BUILT_DATE),'') as vehicleMonth,
    coalesce(extract(YEAR from qv.QUV_BUILT_DATE),'') as vehicleYear,
    vmo.VEM_SERIES as vehicleSeries,
    vtt.VTT_NAME as vehicleTransmission,
    qv.QUV_VIN as vehicleVIN
FROM QUOTE_HEADER qh
inner join QUOTE_BODY qb on qb.QUB_QUH_ID = qh.QUH_ID
inner join QUOTE_VEHICLE qv on qv.QUV_ID = qh.QUH_QUV_ID
inner join BODY_TYPE bt on bt.BYT_ID = qv.QUV_BYT_ID
inner join VEHICLE_MAKE vm on vm.VEH_ID = qv.QUV_VEH_ID
inner join VEHICLE_MODEL vmo on vmo.VEM_ID = qv.QUV_VEM_ID
inner join VEHICLE_TRANSMISSION_TYPE vtt on vtt.VTT_ID = qv.QUV_VTT_ID 
inner join VEHICLE_COLOUR vc on vc.VCR_ID = qv.QUV_VCR_ID
inner join CUSTOMER c on c.CUS_ID = qh.QUH_CUS_ID
inner join ASSESSOR a on a.ASS_ID = qb.QUB_ASS_ID
where qh.QUH_ACTIVE = 1 and qh.QUH_ARCHIVED = 0 and qh.QUH_NUMBER = '{0}'";

            // Takes the first row without checking the count, so it relies on the quote existing
            // under the same filter that isQuoteNumberValid uses.
            var data = EVVOVANLib.Database.select(database, sql, escapeSqlString(quote.getQuoteNumber().PadLeft(7, '0')))[0];

            var hl = new PartscheckSoap.PartscheckService.HeaderLines();

            // Keys are upper-cased because Firebird returns unquoted column aliases in upper case,
            // so "claimNumber" is found as "CLAIMNUMBER".
            hl.ClaimNo = data["claimNumber".ToUpper()];
            hl.CustName = data["customerName".ToUpper()];
            hl.EstimatorName = data["estimator".ToUpper()];

            // Tags the header with the package name and this program's version, giving "VQSIGEN|v"
            // followed by the version string.
            hl.localAppVersion = "VQSIGEN|v" + Config.getVersion();

            hl.QuoteNo = data["quoteNumber".ToUpper()];
            hl.Rego = data["vehicleRegistration".ToUpper()];
            hl.VehBodyStyle = data["vehicleBodyStyle".ToUpper()];
            hl.VehColour = data["vehicleColour".ToUpper()];
            hl.VehMake = data["vehicleMake".ToUpper()];
            hl.VehModel = data["vehicleModel".ToUpper()];
            hl.VehModelNo = data["vehicleModelNumber".ToUpper()];
            hl.VehMonth = data["vehicleMonth".ToUpper()];
            hl.VehYear = data["vehicleYear".ToUpper()];
            hl.VehSeries = data["vehicleSeries".ToUpper()];
            hl.VehTransmission = data["vehicleTransmission".ToUpper()];
            hl.VINNo = data["vehicleVIN".ToUpper()];

            return hl;
        }

        public override PartscheckSoap.PartscheckService.DataLines[] getDataLines(BaseQuote quote, string filterPattern)
        {
            var ret = new List<PartscheckSoap.PartscheckService.DataLines>();

            // Only items in the 'Parts' category are sent, and additionalQuoteNumber is always
            // empty.
            var sql = @"SELECT
    '' as additionalQuoteNumber,
    qi.QUI_DESCRIPTION as description,
    qi.QUI_SIDE as side,
    pt.PTT_NAME as itemType,
    qi.QUI_NUMBER as lineNumber,
    qi.QUI_NUM_UNIT as quantity,
    qi.QUI_PART_NUMBER as partNumber,    
    qi.QUI_UNIT_LIST as partList
FROM QUOTE_ITEM qi
inner join PART_TYPE pt on pt.PTT_ID = qi.QUI_PTT_ID
inner join QUOTE_ITEM_CATEGORY qic on qic.QIC_ID = qi.QUI_QIC_ID
inner join QUOTE_BODY qb on qi.QUI_QUB_ID = qb.QUB_ID
inner join QUOTE_HEADER qh on qh.QUH_ID = qb.QUB_QUH_ID
where qh.QUH_ACTIVE = 1 and qh.QUH_ARCHIVED = 0 and qh.QUH_NUMBER = '{0}' and qic.QIC_NAME = 'Parts';";
            var data = EVVOVANLib.Database.select(database, sql, escapeSqlString(quote.getQuoteNumber().PadLeft(7, '0')));
            foreach (var dataLine in data)
            {
                string side = "";
                // A non-blank side code becomes a prefix again, e.g. side "R" with description
                // "Headlamp" gives "R/H Headlamp". This reverses the split done when price updates
                // are written.
                if (dataLine["side".ToUpper()].Trim() != "") side = dataLine["side".ToUpper()].Trim() + "/H ";

                var dl = new PartscheckSoap.PartscheckService.DataLines();
                dl.AddlQuoteNo = dataLine["additionalQuoteNumber".ToUpper()];
                dl.Description = side + dataLine["description".ToUpper()];
                dl.ItemType = dataLine["itemType".ToUpper()];
                dl.LineNo = dataLine["lineNumber".ToUpper()];
                dl.LineQty = dataLine["quantity".ToUpper()];
                dl.PartNR = dataLine["partNumber".ToUpper()];                
                // QuoteNo carries the number as the quote holds it, not the padded form used in
                // the query.
                dl.QuoteNo = quote.getQuoteNumber();
                // TradePrice is filled from the part's list price column.
                dl.TradePrice = dataLine["partList".ToUpper()];
                
                ret.Add(dl);
            }
            return ret.ToArray();
        }

        public override string getFileFilter(BaseQuote quote)
        {
            return "*.jpg";
        }

        public override void syncPurchaseOrders()
        {
        }

        public override void updateLineNumberItems()
        {
        }

        #endregion

        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' literal in the formatted
        /// SQL, e.g. O'Neil becomes O''Neil; null passes through unchanged.
        /// </summary>
        private string escapeSqlString(string value)
        {
            if (value == null) return null;
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Returns the first of "L/H", "l/h", "R/H", "r/h" found anywhere in the description, or
        /// null if there is none. They are checked in that order and case-sensitively, so "LH" or
        /// "Lh" do not match.
        /// </summary>
        private string findSideString(string description)
        {
            List<string> sides = new List<string>();
            sides.Add("L/H");
            sides.Add("l/h");
            sides.Add("R/H");
            sides.Add("r/h");

            foreach (string side in sides)
            {
                if (description.Contains(side))
                    return side;
            }
            return null;
        }

        /// <summary>
        /// Removes every copy of the found marker and trims both ends, e.g. "L/H Headlamp" with
        /// "L/H" gives "Headlamp"; a marker in the middle leaves a double space.
        /// </summary>
        private string getCleanDescription(string description, string side)
        {
            if (side == null) return description;
            return description.Replace(side, "").Trim();
        }

        /// <summary>
        /// Keeps the text before the slash, so "L/H" gives "L" and "r/h" gives "r". A null side
        /// gives "", which is what QUI_SIDE stores when no marker was found.
        /// </summary>
        private string findSideLetter(string side)
        {
            if (side == null) return "";
            return side.Substring(0, side.IndexOf('/'));
        }

        /// <summary>
        /// Overwrites an existing quote line with a remote price update. It first looks up the
        /// QUOTE_BODY id of the active, unarchived quote. Any count other than one is logged as
        /// critical and the method returns, so nothing is written for a missing or duplicated
        /// quote.
        /// </summary>
        protected void writeRemotePriceUpdates(VQSIGEN.VQSIGENPriceUpdate priceUpdate)
        {
            string sql = @"SELECT qb.QUB_ID as qubId
        FROM QUOTE_BODY qb
        inner join QUOTE_HEADER qh on qh.QUH_ID = qb.QUB_QUH_ID
        where qh.QUH_NUMBER = '{0}' and qh.QUH_ARCHIVED = 0 and QUH_ACTIVE = 1;";

            var data = Database.select(database, sql, escapeSqlString(priceUpdate.quoteNumber.PadLeft(7, '0')));
            if (data.Count != 1)
            {
                Debug.writeLine("Found Multiple Quote lines for update (" + data.Count + ") should be one Quote:" + priceUpdate.quoteNumber + " Line: " + priceUpdate.lineNumber + ".", ErrorLevel.CRITICAL, ErrorType.NO_CONSOLE);
                return;
            }

            // Placeholders: {0} body id, {1} description, {2} side letter, {3} quantity, {4} list
            // price, {5} part number, {6} cost price, {7} line number. The nett amount is computed
            // in SQL as quantity times list price, e.g. 2 at 45.5 gives 91.
            sql = @"UPDATE QUOTE_ITEM SET
    QUI_DESCRIPTION = '{1}',
    QUI_SIDE = '{2}',
    QUI_NUM_UNIT  = {3},
    QUI_UNIT_LIST = {4},
    QUI_PART_NUMBER = '{5}',
    QUI_UNIT_TRADE = {6},
    QUI_NETT_AMOUNT = {3} * {4}
where QUI_QUB_ID = {0} and QUI_NUMBER = {7};";
            // Moves any side marker out of the description into its own column, e.g. "R/H Mirror"
            // is stored as description "Mirror" and side "R".
            string description = priceUpdate.partDescription;
            string side = findSideString(description);
            description = getCleanDescription(description, side);
            side = findSideLetter(side);
            // Prices are parsed with the invariant culture, so a "." decimal point reads the same
            // under any machine locale. A value that fails to parse throws, and nothing in this
            // method catches it.
            Database.update(database, sql, data[0]["qubId".ToUpper()], escapeSqlString(description), escapeSqlString(side), int.Parse(priceUpdate.quantityRequested),double.Parse(priceUpdate.insurerListPrice, CultureInfo.InvariantCulture),escapeSqlString(priceUpdate.insurerPartNumber), double.Parse(priceUpdate.costPrice, CultureInfo.InvariantCulture), int.Parse(priceUpdate.lineNumber));
        }

        /// <summary>
        /// Maps the remote item type codes to the PART_TYPE names used in this database; null or
        /// any unlisted code falls back to "New".
        /// </summary>
        public string convertItemType(string type)
        {
            switch (type)
            {
                case "OEM":
                    return "New";
                case "Reco":
                    return "Recondition";
                case "AftM":
                    return "After Market";
                case "Used":
                    return "Used";
            }
            return "New";
        }


        /// <summary>
        /// Adds a quote line for a price update that has no local line yet, then reports the new
        /// line number to the remote service.
        /// </summary>
        protected void writeRemotePriceUpdateNewLine(VQSIGEN.VQSIGENPriceUpdate priceUpdate)
        {
            // The INSERT ... SELECT builds one row from subqueries. Part type, order status, body
            // and category ids are looked up by name, and line number, sequence and group are each
            // the quote's current maximum plus one. Gross is nett times 1.1, e.g. 2 units at 100
            // give nett 200 and gross 220. FIRST 1 from QUOTE_BODY yields exactly one row, and
            // none of its columns are read.
            var sql = @"insert into QUOTE_ITEM
(QUI_ID, QUI_PTT_ID, QUI_PTG_ID, QUI_ORS_ID, QUI_SUP_ID, QUI_QUB_ID, QUI_QIC_ID, QUI_SIT_ID, 
QUI_NUMBER, QUI_SEQUENCE, QUI_GROUP, QUI_CODE, QUI_DESCRIPTION, QUI_REPORT_ON, QUI_NUM_UNIT, 
QUI_NETT_AMOUNT, QUI_TAX_AMOUNT, QUI_GROSS_AMOUNT, QUI_NOTE, QUI_SIDE, QUI_PART_NUMBER, 
QUI_UNIT_LIST, QUI_UNIT_TRADE, QUI_ALLOWANCE_TYPE, QUI_ALLOWANCE_PERCENTAGE, QUI_STATUS,
QUI_AAMI_ALLOWANCE, QUI_NTAR_BLEND, QUI_NTAR_MASKING, QUI_NTAR_CERAMIC_WORK, QUI_ACTIVE, 
QUI_DELETED,QUI_CREATED_ON, QUI_UPDATED_ON, QUI_CREATED_BY, QUI_UPDATED_BY, QUI_SYS_DATA,
QUI_MTA_PREP_LOADING, QUI_MTA_ALL_OTHER_WELDED_PANEL, QUI_MTA_MAJOR_WELDED_PANEL, 
QUI_MTA_WELDED_PANEL, QUI_PREVIOUS_NETT_AMOUNT, QUI_PREVIOUS_NUM_UNIT)
select
first 1
    null, -- QUI_ID
    (SELECT 
            pt.PTT_ID
        FROM QUOTE_HEADER qh
        inner join PART_TYPE pt on pt.PTT_NAME = '{3}'
        where qh.QUH_NUMBER = '{0}'), -- QUI_PTT_ID
    0, -- QUI_PTG_ID
    (SELECT 
            COALESCE(os.ORS_ID,0)
        FROM QUOTE_HEADER qh
        left join ORDER_TYPE ot on ot.ORT_NAME = 'Parts'
        left join ORDER_STATUS os on ot.ORT_ID = os.ORS_ORT_ID and os.ORS_NAME = '{4}'
        where qh.QUH_NUMBER = '{0}'), -- QUI_ORS_ID
    0, -- QUI_SUP_ID
    (SELECT qb.QUB_ID from QUOTE_BODY qb 
        inner join QUOTE_HEADER qh on qb.QUB_QUH_ID = qh.QUH_ID
        where qh.QUH_NUMBER = '{0}'), -- QUI_QUB_ID
    (SELECT qic.QIC_ID FROM QUOTE_ITEM_CATEGORY qic where qic.QIC_NAME = 'Parts'), -- QUI_QIC_ID
    0,-- QUI_SIT_ID
    (SELECT MAX(qi.QUI_NUMBER) + 1 FROM QUOTE_ITEM qi
        inner join QUOTE_BODY qb on qb.QUB_ID = qi.QUI_QUB_ID
        inner join QUOTE_HEADER qh on qh.QUH_ID = qb.QUB_QUH_ID
        where qh.QUH_NUMBER = '{0}'), -- QUI_NUMBER
    (SELECT MAX(qi.QUI_SEQUENCE) + 1 FROM QUOTE_ITEM qi
        inner join QUOTE_BODY qb on qb.QUB_ID = qi.QUI_QUB_ID
        inner join QUOTE_HEADER qh on qh.QUH_ID = qb.QUB_QUH_ID
        where qh.QUH_NUMBER = '{0}'), -- QUI_SEQUENCE
    (SELECT MAX(qi.QUI_GROUP) + 1 FROM QUOTE_ITEM qi
        inner join QUOTE_BODY qb on qb.QUB_ID = qi.QUI_QUB_ID
        inner join QUOTE_HEADER qh on qh.QUH_ID = qb.QUB_QUH_ID
        where qh.QUH_NUMBER = '{0}'), -- QUI_GROUP
    '', -- QUI_CODE
    '{5}', -- QUI_DESCRIPTION
    0, -- QUI_REPORT_ON
-- QUI_SUBLET_PAY_TYPE
    {1}, -- QUI_NUM_UNIT
    {2} * {1}, -- QUI_NETT_AMOUNT
    10, -- QUI_TAX_AMOUNT
    ({2} * {1} * 1.1), -- QUI_GROSS_AMOUNT
    '', -- QUI_NOTE
    '{7}', -- QUI_SIDE
    '{6}', -- QUI_PART_NUMBER
    {2}, -- QUI_UNIT_LIST
    {8}, -- QUI_UNIT_TRADE
    '', -- QUI_ALLOWANCE_TYPE
    0, -- QUI_ALLOWANCE_PERCENTAGE
    'REP ADD', -- QUI_STATUS
    0, -- QUI_AAMI_ALLOWANCE
    0, -- QUI_NTAR_BLEND
-- QUI_NTAR_PAINT_LOADING
    0, -- QUI_NTAR_MASKING
    0, -- QUI_NTAR_CERAMIC_WORK
    1, -- QUI_ACTIVE
    0, -- QUI_DELETED
    current_timestamp, -- QUI_CREATED_ON
    current_timestamp, -- QUI_UPDATED_ON
    (SELECT FIRST 1 u.USR_ID FROM VQS_USER u where u.USR_USERNAME = 'PartsCheck'), -- QUI_CREATED_BY
    (SELECT FIRST 1 u.USR_ID FROM VQS_USER u where u.USR_USERNAME = 'PartsCheck'), -- QUI_UPDATED_BY
    0, -- QUI_SYS_DATA
    0, -- QUI_MTA_PREP_LOADING
    0, -- QUI_MTA_ALL_OTHER_WELDED_PANEL
    0, -- QUI_MTA_MAJOR_WELDED_PANEL
    0, -- QUI_MTA_WELDED_PANEL
    0, -- QUI_PREVIOUS_NETT_AMOUNT
    0 -- QUI_PREVIOUS_NUM_UNIT
FROM QUOTE_BODY";
            string description = priceUpdate.partDescription;
            string side = findSideString(description);
            description = getCleanDescription(description, side);
            side = findSideLetter(side);

            int quantity = int.Parse(priceUpdate.quantityRequested);
            double insurerListPrice = double.Parse(priceUpdate.insurerListPrice, CultureInfo.InvariantCulture);
            // If no 'Parts' order status of this name exists, the left joins and COALESCE store 0
            // as QUI_ORS_ID.
            string orderStatus = "Not Ordered";
            // Arguments fill {0} padded quote number, {1} quantity, {2} list price, {3} part type
            // name, {4} order status, {5} description, {6} part number, {7} side letter and {8}
            // cost price.
            Database.insert(database, sql, escapeSqlString(priceUpdate.quoteNumber.PadLeft(7, '0')), quantity, insurerListPrice, convertItemType(priceUpdate.itemType), orderStatus, escapeSqlString(description), escapeSqlString(priceUpdate.insurerPartNumber), escapeSqlString(side), double.Parse(priceUpdate.costPrice, CultureInfo.InvariantCulture));

            // Reads back the quote's line with the highest QUI_NUMBER, which is taken to be the
            // row just inserted, since its number was set to the previous maximum plus one.
            sql = @"select 
    qi.QUI_ID, qi.QUI_NUMBER 
FROM QUOTE_ITEM qi
inner join QUOTE_BODY qb on qb.QUB_ID = qi.QUI_QUB_ID
inner join QUOTE_HEADER qh on qh.QUH_ID = qb.QUB_QUH_ID
where qh.QUH_NUMBER = '{0}'
    and QUI_NUMBER = 
    (SELECT MAX(qi.QUI_NUMBER) FROM QUOTE_ITEM qi
        inner join QUOTE_BODY qb on qb.QUB_ID = qi.QUI_QUB_ID
        inner join QUOTE_HEADER qh on qh.QUH_ID = qb.QUB_QUH_ID
        where qh.QUH_NUMBER = '{0}')";

            var data = Database.select(database, sql, escapeSqlString(priceUpdate.quoteNumber.PadLeft(7, '0')));
            //vqs does not lock, so no need to commit.

            if (data.Count != 1)
                Debug.writeLine("Failed finding new Id", ErrorLevel.CRITICAL);
            else
            {
                Debug.writeLine("New Line Id: " + data[0]["QUI_ID"], ErrorLevel.VERBOSE);
                // Links the update's draft item id to the new line number on the remote side.
                PartscheckSoap.PCSoap.updateNewItemLineNo(hash, priceUpdate.draftItemId, data[0]["QUI_NUMBER"]);
            }
        }

        /// <summary>
        /// Fetches every pending price update and applies them one at a time. A line number of -1
        /// marks an item with no local line, which is inserted; any other value names the existing
        /// line to overwrite. An exception from any update ends the loop, so later updates are not
        /// applied in this run.
        /// </summary>
        public override void mergePriceUpdates()
        {
            List<PartscheckSoap.PartscheckService.PriceUpdate> priceUpdates = PartscheckSoap.PCSoap.fetchAllPriceUpdates(hash).ToList();
            if (priceUpdates.Count == 0) return;
            foreach (PartscheckSoap.PartscheckService.PriceUpdate pu in priceUpdates)
            {
                var priceUpdate = new VQSIGEN.VQSIGENPriceUpdate(pu);
                //write update
                if(int.Parse(pu.LineNo) == -1)
                    writeRemotePriceUpdateNewLine(priceUpdate);
                else
                    writeRemotePriceUpdates(priceUpdate);
            }

        }

        #region Implementation of IQuoteProcessor


        /// <summary>
        /// Uploads files matching filterPattern from imagesPath/&lt;seven-digit quote
        /// number&gt;/Quote/Images/. Returns false when imagesPath is empty or either folder is
        /// missing, and true otherwise, even when no file matched.
        /// </summary>
        public override bool uploadImages(BaseQuote quote, int importId, string filterPattern)
        {
            if (imagesPath == "")
                return false;

            Debug.writeLine("Image Path '" + imagesPath + "'", ErrorLevel.VERBOSE);
            var basePath = new DirectoryInfo(imagesPath);
            if (!basePath.Exists)
            {
                Debug.writeLine("Image Path, doest Exist.", ErrorLevel.CRITICAL);
                return false;
            }
            var path = Path.Combine(basePath.FullName, quote.getQuoteNumber().PadLeft(7, '0'), "Quote", "Images") + Path.DirectorySeparatorChar;
            Debug.writeLine("Quote Image Directory '" + path + "'", ErrorLevel.INFORMATION);
            var imageDir = new DirectoryInfo(path);
            if (!imageDir.Exists)
                return false;
            var files = imageDir.GetFiles(filterPattern).ToList();

            Debug.writeLine("Found '" + files.Count + "' Images.", ErrorLevel.VERBOSE);

            // i counts uploads from 1 and is checked before each one, so at most maxImages files
            // go up. With maxImages 10 and 12 files, the 11th stops the loop, and maxImages 0
            // sends none. Which files are sent follows the order GetFiles returns them in.
            var i = 1;
            foreach (var file in files)
            {
                if (i > maxImages)
                {
                    Debug.writeLine("Max Images uploaded stoppping.", ErrorLevel.VERBOSE);
                    break;
                }
          
                // Each file is compressed to a string, then sent in its own remote call.
                var data = ImageCompressor.compressImageToString(file); 
                Debug.writeLine("Uploading Image '" + i + "'  '" + file.Name + "'", ErrorLevel.INFORMATION);
                PartscheckSoap.PCSoap.uploadImage(hash, importId, data);
                i++;
            }
            return true;
        }
        #endregion
    }
}
