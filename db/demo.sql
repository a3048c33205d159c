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

-- Delivery charges (api/WOSCustomize): pincode costs below the free-delivery total, weight tiers, minimum order, B2B customers.
INSERT INTO hrm_mst_tbranch (branch_gid, branch_name, default_tot_amount, default_delivery_charges, order_value)
VALUES ('HBRM0020', 'Demo Kitchen Velachery', '1000', '40', '300');

INSERT INTO adm_mst_tpincode (pincode_code, branch_gid, deliverycost) VALUES
('600042', 'HBRM0020', 60),
('600100', 'HBRM0020', 35);

INSERT INTO otl_trn_tshippingconfig (branch_gid, min_amount, max_amount, min_delivery_charges, max_delivery_charges, default_kg, kg_per_price)
VALUES ('HBRM0020', 500, 1000, 30, 50, 5, 8);

INSERT INTO pmr_mst_tproduct (product_gid, product_name, product_weight) VALUES
('PRDT0020', 'Ponni Rice 5 kg', 5),
('PRDT0021', 'Sugar 1 kg', 1),
('PRDT0022', 'Tea Dust 250 g', 0.25);

INSERT INTO otl_trn_branch2product (branch2product_gid, product_gid) VALUES
('B2PR0020', 'PRDT0020'),
('B2PR0021', 'PRDT0021'),
('B2PR0022', 'PRDT0022');

INSERT INTO crm_smm_whatsapp (wvalue, branch_gid, B2B) VALUES
('919840000020', 'HBRM0020', 'Y'),
('919840000021', 'HBRM0020', 'N');
