-- The demo shop `demo2`: built like `demo`, it prices delivery by its branches' defaults (no pincode list)
-- and rounds order weights up to whole kilograms.
INSERT INTO adm_mst_tcompany (company_gid, company_code, company_name, pincode_base, roundoffweight) VALUES ('1', 'demo2', 'Demo Grocer', 'N', 'Y');

INSERT INTO hrm_mst_tbranch (branch_gid, branch_name, default_tot_amount, default_delivery_charges) VALUES
('HBRM0021', 'Demo Grocer Adyar', '1000', '40'),
('HBRM0022', 'Demo Grocer Guindy', '0', '25');

INSERT INTO pmr_mst_tproduct (product_gid, product_name, product_weight) VALUES
('PRDT0020', 'Ponni Rice 5 kg', 5),
('PRDT0021', 'Sugar 1 kg', 1),
('PRDT0022', 'Tea Dust 250 g', 0.25);

INSERT INTO otl_trn_branch2product (branch2product_gid, product_gid) VALUES
('B2PR0020', 'PRDT0020'),
('B2PR0021', 'PRDT0021'),
('B2PR0022', 'PRDT0022');
