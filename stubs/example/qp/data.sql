-- The example QP client's data (run from the working folder, after stubs/schema/qp.sql).
ATTACH 'qp/quoteplus.db' AS qp;

INSERT INTO qp.Quotes VALUES
    ('5001', 'CL-5001', 'I OWNER', 'M BROWN', 'QP001', 'HYUNDAI', 'I30', 'HATCH', 'WHITE', 'KMHD351UMJU012345', '07', '2018'),
    ('5002', 'CL-5002', 'J OWNER', 'M BROWN', 'QP002', 'VOLKSWAGEN', 'GOLF', 'HATCH', 'GREY', 'WVWZZZAUZKW012345', '03', '2019');
INSERT INTO qp.QuoteParts VALUES
    ('5001', 1, 1, 'OEM', 'FRONT BUMPER', '86511-G4000', 560, 0, ''),
    ('5001', 2, 1, 'OEM', 'R/H HEADLAMP', '92102-G4000', 780, 0, ''),
    ('5002', 1, 1, 'OEM', 'BONNET', '5G0823031', 990, 0, '');
