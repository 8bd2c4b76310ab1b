-- The example O4B client's data (run from the working folder, after stubs/schema/o4b.sql).
ATTACH 'o4b/o4b.mdb' AS o4b;

INSERT INTO o4b.Quotations VALUES
    ('Q3001', 'O4B001', 'NISSAN', 'X-TRAIL', 'WAGON', 5, 'SILVER', 'JN1TBNT32Z0012345', '04/2018', '2018', 'AUTO', 'E OWNER', 'K JONES', 'CL-3001'),
    ('Q3002', 'O4B002', 'KIA', 'CERATO', 'HATCH', 5, 'GREY', 'KNAF441BMJ5012345', '09/2020', '2020', 'AUTO', 'F OWNER', 'K JONES', 'CL-3002');
INSERT INTO o4b.[Quotation Parts] VALUES
    ('Q3001', 1, 1, 1, 'OEM', 'FRONT BUMPER', '62022-4CE0H', 610),
    ('Q3001', 2, 2, 1, 'OEM', 'L/H HEADLAMP', '26060-6FL0A', 890),
    ('Q3001', 3, NULL, 2, 'OEM', 'CLIPS', '01553-09321', 4),
    ('Q3001', 4, NULL, 0, 'LAB', 'R&I BUMPER', '', 0),
    ('Q3002', 1, 1, 1, 'OEM', 'REAR BUMPER', '86611-M6000', 540);
INSERT INTO o4b.Jobs VALUES ('J3001', 'Q3001');
