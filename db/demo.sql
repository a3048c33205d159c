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

-- Delivery partners: one branch each for Porter, LePont, Mealshift and the shop's own pincode-priced delivery,
-- at places the Google stand-in knows (stubs/OutsideServices/places.json).
INSERT INTO hrm_mst_tbranch (branch_gid, branch_name, address1, manager_number, latitude_from, longitude_from, delivery_partner, delivery_token, addon1, adjust_flag, adjust_amount, additional_charges)
VALUES ('HBRM0010', 'Demo Kitchen Anna Nagar (Porter)', '2nd Avenue, Anna Nagar, Chennai, Tamil Nadu 600040', '+919800000010', '13.085', '80.2101', 'PORTER', 'porter-demo-key', '0.05', 'Y', 100, 'N');
INSERT INTO hrm_mst_tbranch (branch_gid, branch_name, address1, manager_number, latitude_from, longitude_from, delivery_partner, delivery_token, package_content, addon1, additional_charges)
VALUES ('HBRM0011', 'Demo Kitchen Adyar (LePont)', 'Lattice Bridge Road, Adyar, Chennai, Tamil Nadu 600020', '+919800000011', '13.0012', '80.2565', 'LEPONT', 'lepont-demo-key', 'Food', '0.05', 'N');
INSERT INTO hrm_mst_tbranch (branch_gid, branch_name, address1, manager_number, latitude_from, longitude_from, delivery_partner, client_id, delivery_token, secret_token, delivery_partner_token, msexpiry_date, addon1, additional_charges)
VALUES ('HBRM0012', 'Demo Kitchen T Nagar (Mealshift)', 'Usman Road, T. Nagar, Chennai, Tamil Nadu 600017', '+919800000012', '13.0418', '80.2341', 'MEALSHIFT', 'MS-CLIENT-12', 'ms-partner-12', 'ms-secret-12', '', '2024-01-01 00:00:00', '0.05', 'N');
INSERT INTO hrm_mst_tbranch (branch_gid, branch_name, address1, manager_number, latitude_from, longitude_from, delivery_partner, addon1, additional_charges)
VALUES ('HBRM0013', 'Demo Kitchen Mylapore', 'Royapettah High Road, Mylapore, Chennai, Tamil Nadu 600004', '+919800000013', '13.0339', '80.2619', 'WOS', '0.05', 'Y');

INSERT INTO otl_trn_tshippingconfig (branch_gid, min_delivery_charges, max_delivery_charges) VALUES ('HBRM0010', 40, 80);

INSERT INTO otl_trn_additionalcharges (branch_gid, order_type, name, service_charges) VALUES
('HBRM0011', 'DELIVERY', 'Packing', 10),
('HBRM0013', 'DELIVERY', 'Service', 15);

INSERT INTO adm_mst_tpincode (pincode_code, deliverycost, branch_gid) VALUES
('600017', 45, 'HBRM0010'), ('600004', 30, 'HBRM0010'), ('600020', 50, 'HBRM0010'), ('600040', 60, 'HBRM0010'),
('600017', 45, 'HBRM0011'), ('600004', 30, 'HBRM0011'), ('600020', 50, 'HBRM0011'), ('600040', 60, 'HBRM0011'),
('600017', 45, 'HBRM0012'), ('600004', 30, 'HBRM0012'), ('600020', 50, 'HBRM0012'), ('600040', 60, 'HBRM0012'),
('600017', 45, 'HBRM0013'), ('600004', 30, 'HBRM0013'), ('600020', 50, 'HBRM0013'), ('600040', 60, 'HBRM0013');

INSERT INTO otl_trn_tkot (kot_gid, branch_gid, order_type, kot_tot_price, line_items_total, contactperson_name, customer_phone) VALUES
('VSOP0010', 'HBRM0010', 'DELIVERY', 400, 400, 'Priya', '+919840000010'),
('VSOP0011', 'HBRM0011', 'DELIVERY', 400, 400, 'Arun', '+919840000011'),
('VSOP0012', 'HBRM0012', 'DELIVERY', 400, 400, 'Meena', '+919840000012'),
('VSOP0013', 'HBRM0013', 'DELIVERY', 400, 400, 'Karthik', '+919840000013');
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

-- WhatsApp online ordering (api/WosOnline): a branch with its Bird WhatsApp channel, Razorpay split link, manager and
-- owner messages, confirmation mail through the company's SMTP account (maildev), Petpooja / EposNow keys, pincodes,
-- order types and two products; a second branch delivering through QWQER by distance.
INSERT INTO hrm_mst_tbranch (branch_gid, branch_name, address1, latitude_from, longitude_from, default_delivery_charges, payment_gateway, key1, key2, gateway_variation, addon1, addon2, charges_amount, charges_amount_flag, delivery_partner,
  waworkspace_id, wachannel_id, bird_token, waphone_number, manager_number, manager_mail, msgsend_manger, msgsend_owner, owner_number, owner_project_id, owner_version_id, confirm_mail,
  PP_flag, pp_app_key, pp_app_secret, pp_access_token, pp_restid, eposnow_token)
VALUES ('HBRM0080', 'Demo Kitchen Online', 'Usman Road, T. Nagar, Chennai, Tamil Nadu 600017', '13.0418', '80.2341', '40', 'RAZORPAY', 'rzp_test_online', 'online_secret', 'split', '0.05', '0', 0, 'Y', 'WOS',
  'ws-demo', 'ch-demo', 'AccessKey demo-bird-key', '+919800000020', '+919800000021', 'manager@demo.local', 'Y', 'Y', '+919800000022', 'tpl-new-order', 'v1', 'Y',
  'Y', 'pp-app-key', 'pp-app-secret', 'pp-access-token', 'PPREST20', 'ZXBvcy1rZXk6ZXBvcy1zZWNyZXQ=');
INSERT INTO hrm_mst_tbranch (branch_gid, branch_name, delivery_partner, latitude_from, longitude_from) VALUES ('HBRM0081', 'Demo Kitchen T Nagar (QWQER)', 'QWQER', '13.0418', '80.2341');
INSERT INTO adm_mst_tpincode (pincode_code, deliverycost, branch_gid) VALUES ('600017', 45, 'HBRM0080'), ('600040', 60, 'HBRM0080');
INSERT INTO otl_mst_tonlineordertype (branch_gid, order_type) VALUES ('HBRM0080', 'DELIVERY'), ('HBRM0080', 'PICK UP'), ('HBRM0080', 'DINE-IN');
INSERT INTO pmr_mst_tproduct (product_gid, product_code, product_name, product_image, product_desc) VALUES
('PPTM0001', '1001', 'Masala Dosa', 'dosa.png', 'Crisp dosa with potato masala'), ('PPTM0002', '1002', 'Filter Coffee', 'coffee.png', 'Madras filter coffee');
INSERT INTO otl_trn_branch2product (branch2product_gid, branch_gid, product_gid) VALUES ('BPRO0001', 'HBRM0080', 'PPTM0001'), ('BPRO0002', 'HBRM0080', 'PPTM0002');
INSERT INTO otl_trn_twhatsapptemplate (template_message_purpose, branch_gid, project_id, version_id) VALUES ('PAYMENT LINK', 'HBRM0080', 'tpl-payment-link', 'v1');
INSERT INTO otl_trn_paymentlinkaccounts (account_id, branch_gid, acc_type) VALUES ('acc_ALL0020', 'HBRM0080', 'ALL');

-- Multi-branch WhatsApp ordering (api/WosINmultibranches, api/INbranchwise): three branches, each serving one pincode of
-- the Google stand-in's places with its zone, products with a stock list, and the company's mail server (maildev).
UPDATE adm_mst_tcompany SET company_mail = 'orders@demo.test', pop_server = 'localhost', pop_port = 1025, pop_username = 'orders@demo.test', pop_password = 'demo-mail' WHERE company_gid = '1';

INSERT INTO hrm_mst_tbranch (branch_gid, branch_name, created_date, payment_gateway, key1, key2, promo_flag, addon1, additional_charges, delivery_partner, delivery_token,
  latitude_from, longitude_from, default_tot_amount, waworkspace_id, wachannel_id, bird_token, waphone_number, msgsend_manger, manager_number,
  msgsend_owner, owner_number, owner_project_id, owner_version_id, confirm_mail, manager_mail, address1, branch_location) VALUES
('HBRM0070', 'Demo Kitchen Koramangala', '2024-01-01 09:00:00', 'RAZORPAY', 'rzp_test_inmb70', 'inmb_secret70', 'N', '0.10', 'N', 'PORTER', 'porter-inmb-key',
  '12.9352', '77.6245', '1000', 'ws-demo-inmb', 'ch-demo-inmb', 'AccessKey demo-inmb-key', '+919800000070', 'Y', '+919800000071,+919800000072',
  'Y', '+919800000073', 'prj-owner-demo', 'ver-1', 'Y', 'koramangala.manager@demo.test', '80 Feet Road, Koramangala', 'Koramangala'),
('HBRM0071', 'Demo Kitchen Anna Nagar West', '2024-02-01 09:00:00', 'RAZORPAY', 'rzp_test_inmb71', 'inmb_secret71', 'Y', '0', 'N', 'LEPONT', 'lepont-inmb-key',
  '13.0850', '80.2101', '1000', 'ws-demo-inmb', 'ch-demo-inmb', 'AccessKey demo-inmb-key', '+919800000074', 'N', '+919800000075',
  'N', '', '', '', 'N', 'annanagar.manager@demo.test', '2nd Avenue, Anna Nagar', 'Anna Nagar'),
('HBRM0072', 'Demo Kitchen Malleshwaram', '2024-03-01 09:00:00', 'RAZORPAY', 'rzp_test_inmb72', 'inmb_secret72', 'N', '0', 'Y', '', '',
  '13.0035', '77.5709', '1000', 'ws-demo-inmb', 'ch-demo-inmb', 'AccessKey demo-inmb-key', '+919800000076', 'N', '+919800000077',
  'N', '', '', '', 'N', 'malleshwaram.manager@demo.test', 'Sampige Road, Malleshwaram', 'Malleshwaram');

INSERT INTO otl_trn_paymentlinkaccounts (account_id, branch_gid, acc_type) VALUES
('acc_ALL0070', 'HBRM0070', 'ALL'),
('acc_ALL0071', 'HBRM0071', 'ALL'),
('acc_ALL0072', 'HBRM0072', 'ALL');

INSERT INTO adm_mst_tpincode (pincode_code, deliverycost, branch_gid, zone_gid) VALUES
('560038', 40, 'HBRM0070', 'ZONE-EAST'),
('600001', 50, 'HBRM0071', 'ZONE-NORTH'),
('560034', 30, 'HBRM0072', 'ZONE-BLR');

INSERT INTO otl_trn_additionalcharges (branch_gid, order_type, name, service_charges) VALUES
('HBRM0071', 'DELIVERY', 'Packing', 10),
('HBRM0072', 'DELIVERY', 'Packing', 15);

INSERT INTO pmr_mst_tproduct (product_gid, product_name) VALUES ('PPRT0070', 'Masala Dosa'), ('PPRT0071', 'Filter Coffee'), ('PPRT0072', 'Idli Vada');
INSERT INTO otl_trn_branch2product (branch2product_gid, product_gid) VALUES ('OB2P0070', 'PPRT0070'), ('OB2P0071', 'PPRT0071'), ('OB2P0072', 'PPRT0072');
INSERT INTO otl_trn_branch2productstock (product_gid, branch_gid) VALUES ('PPRT0072', 'HBRM0071');

UPDATE crm_trn_tcurrencyexchange SET default_currency = 'Y' WHERE symbol = 'Rs.';

INSERT INTO otl_trn_tkot (kot_gid, kot_tot_price, line_items_total, contactperson_name, customer_phone) VALUES ('VSOP0070', 280, 280, 'Ravi', '+919840000070');

-- Promo codes (api/WOSCustomize/PromoCodeApply): besides the DELIVERY promo above, a flat 25 off PICK UP orders of 200 to 600,
-- and a DINE-IN promo that has ended.
INSERT INTO otl_mst_tpromocode (promo_code, discount_amount, min_amount, max_amount, is_percentage, status, end_date) VALUES
('PICK UP', 25, 200, 600, 'N', 'Y', '2099-12-31 23:59:59'),
('DINE-IN', 15, 0, 0, 'Y', 'Y', '2024-12-31 23:59:59');

-- Expense tracker and WhatsApp invoices (api/WOSCustomize): the branch of WhatsApp channel ch-demo-30, whose manager
-- +919800000030 gets order summaries, paid by Razorpay or UPI (its invoice templates below); the branch of channel ch-demo-31,
-- paid by Stripe; the shop's WhatsApp keys and one employee of the expense tracker. Invoices are in rupees; HBRM0030's
-- logo and signature for the invoice PDF are in the UI folder (Web.config localUI_path: db/ui); paid customers are sent back
-- to the branches' WhatsApp numbers.
INSERT INTO hrm_mst_tbranch (branch_gid, branch_name, manager_number, order_detailsmsg, waworkspace_id, wachannel_id, bird_token, payment_gateway, key1, key2, upi_id, upi_project_id, upi_version_id, branch_logo_path, authorized_sign_path, waphone_number)
VALUES ('HBRM0030', 'Demo Kitchen Nungambakkam', '+919800000030', 'Y', 'ws-demo', 'ch-demo-30', 'AccessKey demo-bird-key', 'RAZORPAY', 'rzp_test_demo30', 'demo_secret30', 'demokitchen@okaxis', 'upi-project', 'upi-v1', './branch/HBRM0030/logo.png', './branch/HBRM0030/sign.png', '+919800000039'),
('HBRM0031', 'Demo Kitchen Besant Nagar', '+919800000031', 'N', 'ws-demo', 'ch-demo-31', 'AccessKey demo-bird-key', 'STRIPE', 'sk_test_demo31', '', '', '', '', '', '', '+919800000038');

INSERT INTO otl_trn_twhatsapptemplate (branch_gid, template_message_purpose, project_id, version_id) VALUES
('HBRM0030', 'WHATSAPP INVOICE', 'invoice-project', 'invoice-v1'),
('HBRM0030', 'INVOICE CONFIRMATION', 'paid-project', 'paid-v1'),
('HBRM0031', 'WHATSAPP INVOICE', 'invoice-project', 'invoice-v1');

UPDATE crm_trn_tcurrencyexchange SET currencyexchange_gid = 'CUEX0001', currency_code = 'INR' WHERE default_currency = 'Y';

INSERT INTO otl_mst_whatsappkeys (waworkspace_id, waaccess_token, wacatalouge_id, manager_number, meta_phone_id, wachannel_id, bird_token)
VALUES ('ws-demo', '', '', '+919800000030', '', 'ch-demo-30', 'AccessKey demo-bird-key');

INSERT INTO vcx_mst_texpense2employee (employee_number, company_code, user_gid) VALUES ('+919800000031', 'demo', 'USR0031');
