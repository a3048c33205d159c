INSERT INTO adm_mst_tyearendactivities (fyear_start) VALUES ('2025-04-01');
INSERT INTO adm_mst_tsequence (sequence_code, finyear, sequence_flag, sequence_curval) VALUES ('RQST', '2025', 'N', 0);
INSERT INTO adm_mst_tsequence (sequence_code, finyear, sequence_flag, sequence_curval) VALUES ('VSOP', '2025', 'N', 0);
INSERT INTO adm_mst_tsequence (sequence_code, finyear, sequence_flag, sequence_curval) VALUES ('UPLF', '2025', 'N', 0);
INSERT INTO adm_mst_tsequence (sequence_code, finyear, sequence_flag, sequence_curval) VALUES ('SOR', '2025', 'N', 0);
