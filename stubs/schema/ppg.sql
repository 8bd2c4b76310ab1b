-- Stand-in schema of PPG's Access database and of Partscheck.mdb beside it (run from the working folder; the files
-- sit in ppg/): only the tables and columns that PPGProcessor's SQL names.
ATTACH 'ppg/ppg.mdb' AS ppg;
ATTACH 'ppg/Partscheck.mdb' AS pc;

CREATE TABLE ppg.QuoteHeader (
    QuoteNo INTEGER PRIMARY KEY, VehMonth TEXT, VehYear TEXT, VehMake TEXT, VehModel TEXT, VehSeries TEXT,
    VehBodyStyleCode TEXT, VehTransmission TEXT, VehModelNo TEXT, VehColour TEXT, ChassisNo TEXT, ClaimNo TEXT,
    QuotedByCode TEXT, CustName TEXT, Rego TEXT
);
CREATE TABLE ppg.Employees (EmployeeCode TEXT PRIMARY KEY, Name TEXT);
CREATE TABLE ppg.QuoteDetails (
    QuoteNo INTEGER, LineNo INTEGER, AddlQuoteNo INTEGER, HoursQuoted REAL, ItemType TEXT, Description TEXT,
    PricePUnit REAL, PartNumber TEXT
);

CREATE TABLE pc.PartsCheckQueue (quoteNr INTEGER PRIMARY KEY, isImported INTEGER);
CREATE TABLE pc.PartsCheckPO (
    poID_PK INTEGER, quoteNr TEXT, poNumber TEXT, poDate TEXT, isCredit TEXT, poStatusDescn TEXT, supplierID TEXT,
    clientName TEXT, clientABN TEXT, clientStreet TEXT, clientSuburb TEXT, clientPostCode TEXT, clientContactPh TEXT,
    clientContactFax TEXT, clientContactEmail TEXT, stateDescn TEXT, countryDescn TEXT, poTotValueCost TEXT,
    poTotValueRetail TEXT, syncMe INTEGER, syncMeDateTime TEXT
);
CREATE TABLE pc.PartsCheckPO_Item (
    poID_FK INTEGER, quoteNr TEXT, poNumber TEXT, partDescn TEXT, partNr TEXT, LineNo TEXT, dateSent TEXT,
    dateReceived TEXT, supplierInvNr TEXT, supplierCreditNr TEXT, supplierPartNr TEXT, partCost TEXT, partRetail TEXT,
    poItemID TEXT, poQty_Ordered TEXT, poQty_Received TEXT, poQty_Credited TEXT
);
CREATE TABLE pc.PartsCheckPriceUpdate (
    quoteNr INTEGER, draftID_fPK TEXT, draftItemID_fPK TEXT, insPartNr TEXT, insListPrice TEXT, insMarkup TEXT,
    LineNo TEXT, localIsSynced INTEGER, localIsSynctedDateTime TEXT, QtyRequested TEXT, QtyQuoted TEXT, partDescn TEXT
);
CREATE TABLE pc.PartsCheckNewItemLineNo (draftItemID_fPK INTEGER, LineNo INTEGER);
