-- Stand-in schema of O4B's Access database (run from the working folder; the file sits in o4b/): only the tables
-- and columns that O4BProcessor's SQL names.
ATTACH 'o4b/o4b.mdb' AS o4b;

CREATE TABLE o4b.Quotations (
    [Sales Order Number] TEXT PRIMARY KEY, Registration TEXT, Make TEXT, Model TEXT, [Body Type] TEXT,
    [Nb Doors] INTEGER, Colour TEXT, [VIN Number] TEXT, [MF Date] TEXT, [MF Year] TEXT, Transmission TEXT,
    OwnersName TEXT, AssName TEXT, [Claim No] TEXT
);
CREATE TABLE o4b.[Quotation Parts] (
    [Sales Order Number] TEXT, ItemNo INTEGER, PItemNo INTEGER, Qty INTEGER, PartType TEXT, [Description] TEXT,
    PartNo TEXT, List REAL
);
CREATE TABLE o4b.Jobs (JobNo TEXT PRIMARY KEY, QuoteNo TEXT);
CREATE TABLE o4b.Indents (
    [JobNo] TEXT, [OrderDate] TEXT, [OrderNo] TEXT, [ItemNo] INTEGER, [Qty] INTEGER, [Description] TEXT,
    [Supplier] TEXT, [PartNo] TEXT, [OrigCost] REAL, [Cost] REAL, [List] REAL, [Retail] REAL, [Ordered] BOOLEAN,
    [Supplied] BOOLEAN, [Sales Order Number] TEXT, [MarkUpToggle] INTEGER, [MarkUpRate] REAL, [MarkUpAmt] REAL,
    [Discount] REAL, [Tag] BOOLEAN, [ParentItemNo] INTEGER, [InvoiceNo] TEXT, [InvoiceDate] TEXT, [TaxRate] REAL,
    [TaxCode] TEXT, [Processed] BOOLEAN, [GSTSelector] INTEGER, [GSTRate] REAL, [Reason for Credit] TEXT,
    [Excl from Invoice] BOOLEAN, [AcctOwner] BOOLEAN, [PItemNo] INTEGER
);
