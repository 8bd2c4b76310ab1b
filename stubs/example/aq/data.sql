-- The example AQ client's data (run from the working folder, after stubs/schema/aq.sql).
ATTACH 'aq/aqqte.mdb' AS aqqte;
ATTACH 'aq/aqqtet.mdb' AS aqqtet;
ATTACH 'aq/aqesttot.mdb' AS aqesttot;

INSERT INTO aqqte.ovd (Est_no, Job_no, Year, Vehicle, Model, Transmission, Color, Vin, Claim_no, Est_by, Owner, Rego) VALUES
    (1001, 501, '03/2019', 'TOYOTA COROLLA ZR HATCH AUTO', 'ZRE182R', 'AUTO', 'WHITE', 'JTNKU3JE60J012345', 'CL-1001', 'J SMITH', 'A OWNER', 'ABC123'),
    (1002, 502, '11/2020', 'MAZDA CX5 WAGON', 'KF', 'MANUAL', 'RED', 'JM0KF4W7A00123456', 'CL-1002', 'J SMITH', 'B OWNER', 'XYZ789');

INSERT INTO aqqtet.qtet (LnSeq, Est_no, Supp_no, Part_CC, Part_cc_ln, Desp, Part_no, Part_Qty, Part_list, Adj_part_amt, part_unit_list) VALUES
    (1, 1001, 0, 'Y', 1, 'FRONT BUMPER BAR', '52119-02989', 1, 400, 400, 400),
    (2, 1001, 0, 'Y', 2, 'L/H HEADLAMP', '81170-02K80', 1, 650, 650, 650),
    (3, 1001, 0, 'N', 0, 'R&I BUMPER', '', 1, 0, 0, 0),
    (4, 1002, 0, 'Y', 1, 'BONNET', 'KD53-52-31X', 1, 900, 900, 900),
    (5, 1002, 0, 'Y', 2, 'R/H GUARD', 'KD53-52-11X', 2, 600, 600, 300);

INSERT INTO aqesttot.QteTotal (EstNo, EAmt_Lbr, AAmt_Lbr) VALUES (1001, 500, 500), (1002, 300, 300);
