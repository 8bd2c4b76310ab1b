-- Stand-in schema of the Quote Plus database (run from the working folder; the file sits in qp/): the fewest tables
-- and columns that QPProcessor needs.
ATTACH 'qp/quoteplus.db' AS qp;

CREATE TABLE qp.Quotes (
    QuoteNo TEXT PRIMARY KEY, ClaimNo TEXT, Owner TEXT, Estimator TEXT, Rego TEXT, Make TEXT, Model TEXT, Body TEXT,
    Colour TEXT, VIN TEXT, BuildMonth TEXT, BuildYear TEXT
);
CREATE TABLE qp.QuoteParts (
    QuoteNo TEXT, LineNo INTEGER, Qty INTEGER, PartType TEXT, Description TEXT, PartNo TEXT, ListPrice REAL,
    RateAmount REAL, Remarks TEXT
);
