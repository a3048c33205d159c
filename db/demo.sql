-- The demo shop `demo`: its tables and metadata come from WOS/, as onboarding builds a shop.
INSERT INTO adm_mst_tcompany (company_gid, company_code, company_name, pincode_base) VALUES ('1', 'demo', 'Demo Kitchen', 'Y');

INSERT INTO hrm_mst_tbranch (branch_gid, branch_name, payment_gateway, key1, key2, promo_flag, addon1, default_tot_amount, split_flag)
VALUES ('HBRM0001', 'Demo Kitchen Anna Nagar', 'RAZORPAY', 'rzp_test_demo', 'demo_secret', 'Y', '0.05', '1000', 'N');

INSERT INTO otl_trn_paymentlinkaccounts (account_id, branch_gid, acc_type) VALUES
('acc_ALL0001', 'HBRM0001', 'ALL'),
('acc_DEL0001', 'HBRM0001', 'DELIVERYCHARGES'),
('acc_SRV0001', 'HBRM0001', 'SERVICECHARGES'),
('acc_RST0001', 'HBRM0001', 'RESTAURANTCHARGES');

INSERT INTO otl_mst_tpromocode (promo_code, discount_amount, min_amount, max_amount, is_percentage, status, end_date) VALUES
('DELIVERY', 10, 100, 0, 'Y', 'Y', '2099-12-31 23:59:59');

INSERT INTO otl_trn_tkot (kot_gid, branch_gid, order_type, kot_tot_price, line_items_total, kot_delivery_charges, old_delivery_cost, addon_charges) VALUES
('VSOP0001', 'HBRM0001', 'DELIVERY', 550, 500, 50, 0, 0);

INSERT INTO hrm_mst_tbranch (branch_gid, branch_name, payment_gateway, key1, key2, promo_flag, addon1, default_tot_amount, split_flag)
VALUES ('HBRM0002', 'Demo Kitchen T Nagar', 'RAZORPAY', 'rzp_test_demo2', 'demo_secret2', 'N', '0.05', '1000', 'N');

INSERT INTO otl_trn_paymentlinkaccounts (account_id, branch_gid, acc_type) VALUES
('acc_ALL0002', 'HBRM0002', 'ALL'),
('acc_DEL0002', 'HBRM0002', 'DELIVERYCHARGES'),
('acc_SRV0002', 'HBRM0002', 'SERVICECHARGES'),
('acc_RST0002', 'HBRM0002', 'RESTAURANTCHARGES');

-- One active login of each role (password Demo@123, stored as its character codes, as cmnfunctions.ConvertToAscii writes it).
INSERT INTO bsb_mst_tinstitution (institution_gid, email_id, password, passwordtext, status) VALUES
('BINS0001', 'institution@demo.local', '6810110911164495051', 'Demo@123', 'Y');
INSERT INTO bsb_mst_tanchorsupplier (anchorsupplier_gid, institution_gid, email_id, password, passwordtext, status) VALUES
('BASP0001', 'BINS0001', 'anchorsupplier@demo.local', '6810110911164495051', 'Demo@123', 'Y');
INSERT INTO bsb_mst_tanchorbuyer (anchorbuyer_gid, institution_gid, email_id, password, passwordtext, status) VALUES
('BABY0001', 'BINS0001', 'anchorbuyer@demo.local', '6810110911164495051', 'Demo@123', 'Y');
INSERT INTO bsb_mst_tbuyerlogindtl (buyer_gid, email_id, password, passwordtext) VALUES
('BBYR0001', 'buyer@demo.local', '6810110911164495051', 'Demo@123');
INSERT INTO bsb_mst_tanchorsuppliertagbuyer (buyer_gid, anchorsupplier_gid, status) VALUES ('BBYR0001', 'BASP0001', 'Y');
