-- The example PPG client's data (run from the working folder, after stubs/schema/ppg.sql).
ATTACH 'ppg/ppg.mdb' AS ppg;
ATTACH 'ppg/Partscheck.mdb' AS pc;

INSERT INTO ppg.Employees VALUES ('JS', 'JOHN SMITH');
INSERT INTO ppg.QuoteHeader VALUES
    (2001, '05', '2018', 'HOLDEN', 'COMMODORE', 'VF II', 'SEDAN', 'AUTO', 'VFII', 'BLACK', '6G1FA8E53HL123456', 'CL-2001', 'JS', 'C OWNER', 'PPG001'),
    (2002, '08', '2021', 'FORD', 'RANGER', 'PX III', 'UTE', 'MANUAL', 'PXIII', 'BLUE', 'MNAUMFF50JW123456', 'CL-2002', 'JS', 'D OWNER', 'PPG002');
INSERT INTO ppg.QuoteDetails VALUES
    (2001, 1, 0, 1, 'P', 'FRONT BAR', 520, '92272001'),
    (2001, 2, 0, 2.5, 'L', 'FIT FRONT BAR', 0, ''),
    (2001, 3, 0, 1, 'P', 'GRILLE', 180, '92272002'),
    (2002, 1, 0, 1, 'P', 'TAILGATE', 1100, 'AB3921');

INSERT INTO pc.PartsCheckQueue VALUES (2001, 0), (2002, 2), (2003, 1);
INSERT INTO pc.PartsCheckPO_Item (poID_FK, quoteNr, poNumber, partDescn, partNr, LineNo, poItemID, poQty_Ordered, poQty_Received, poQty_Credited)
    VALUES (601, '2001', '2001-1', 'GRILLE', '92272002', '3', '6012', '1', '0', '0');
INSERT INTO pc.PartsCheckNewItemLineNo VALUES (9301, 4);
