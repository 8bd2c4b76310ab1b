-- Stand-in schema of AQ's five Access databases (run from the working folder; the files sit in aq/): only the
-- tables and columns that AQProcessor's SQL names. qtet.LnSeq is numbered by the database, as Access's AutoNumber.
ATTACH 'aq/aqqte.mdb' AS aqqte;
ATTACH 'aq/aqqtet.mdb' AS aqqtet;
ATTACH 'aq/AQPartLog.mdb' AS partlog;
ATTACH 'aq/aqesttot.mdb' AS aqesttot;
ATTACH 'aq/aqjobet2.mdb' AS aqjobet2;

CREATE TABLE aqqte.ovd (
    Est_no INTEGER PRIMARY KEY, Job_no INTEGER, Year TEXT, Vehicle TEXT, Model TEXT, Transmission TEXT, Color TEXT,
    Vin TEXT, Claim_no TEXT, Est_by TEXT, Owner TEXT, Rego TEXT,
    Part_ord_date TEXT, Part_ord_no TEXT, Part_sup TEXT, Part_to_come INTEGER, Part_to_come_date TEXT,
    Part_return_no INTEGER, Part_return_date TEXT, Est_amt REAL, Est_total REAL
);

CREATE TABLE aqqtet.qtet (
    LnSeq INTEGER PRIMARY KEY AUTOINCREMENT, Est_no INTEGER, Supp_no INTEGER, Part_CC TEXT, Part_cc_ln INTEGER,
    Desp TEXT, Part_no TEXT, Part_Qty INTEGER, Part_list REAL, Adj_part_amt REAL, part_unit_list REAL,
    Part_trade REAL, Part_ass TEXT, Part_ord_status TEXT, Part_ord_date TEXT, Part_rec_qty INTEGER,
    Part_ord_cred TEXT, Remarks TEXT, Part_Remarks TEXT, Tax_code TEXT, Part_tax_PC REAL
);

CREATE TABLE partlog.PartLog (
    Est_no INTEGER, OrderNo INTEGER, CompanyCode TEXT, CompanyName TEXT, OrderDate TEXT, OrdType TEXT,
    TransType TEXT, OrdQty INTEGER, InvTot REAL, sInvNum TEXT
);

CREATE TABLE aqesttot.QteTotal (
    EstNo INTEGER PRIMARY KEY,
    EAmt_Lbr REAL DEFAULT 0, EAmt_FG REAL DEFAULT 0, EAmt_Sub REAL DEFAULT 0, EAmt_PM REAL DEFAULT 0, EAmt_BM REAL DEFAULT 0,
    EAmt_Parts REAL, EAmt_Tax1 REAL, EAmt_Tax2 REAL, EAmt_Total REAL,
    AAmt_Lbr REAL DEFAULT 0, AAmt_FG REAL DEFAULT 0, AAmt_Sub REAL DEFAULT 0, AAmt_PM REAL DEFAULT 0, AAmt_BM REAL DEFAULT 0,
    AAmt_Parts REAL, AAmt_Tax1 REAL, AAmt_Tax2 REAL, AAmt_Total REAL
);

CREATE TABLE aqjobet2.JobPart (
    Est_no INTEGER, Job_no INTEGER, iType INTEGER, CompanyName TEXT, Buy REAL, Sell REAL, Invc_no TEXT,
    Invd_d TEXT, InvTot REAL
);
