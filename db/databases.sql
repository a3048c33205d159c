CREATE DATABASE IF NOT EXISTS storyboard;
CREATE USER IF NOT EXISTS 'storyboard'@'127.0.0.1' IDENTIFIED BY 'storyboard';
CREATE USER IF NOT EXISTS 'storyboard'@'localhost' IDENTIFIED BY 'storyboard';
GRANT ALL PRIVILEGES ON *.* TO 'storyboard'@'127.0.0.1';
GRANT ALL PRIVILEGES ON *.* TO 'storyboard'@'localhost';
FLUSH PRIVILEGES;
CREATE TABLE IF NOT EXISTS storyboard.adm_mst_tcompany (
  company_gid varchar(32) NOT NULL,
  company_mail varchar(255),
  PRIMARY KEY (company_gid)
);
INSERT IGNORE INTO storyboard.adm_mst_tcompany (company_gid, company_mail) VALUES ('1', 'support@storyboard.local');

-- WhatsApp online ordering: the common database (appSetting commondb, reached also through the WosINDConn connection
-- string), the server registry of talrino with the detawo database its connection opens, and the WOS users of
-- dortavex_wos (connection string dortavex_wos) that FetchNearbyPincodes searches.
CREATE DATABASE IF NOT EXISTS meltabex;
CREATE DATABASE IF NOT EXISTS talrino;
CREATE DATABASE IF NOT EXISTS detawo;
CREATE DATABASE IF NOT EXISTS dortavex_wos;
CREATE TABLE IF NOT EXISTS meltabex.adm_mst_tyearendactivities (
  finyear_gid int NOT NULL AUTO_INCREMENT,
  fyear_start date,
  PRIMARY KEY (finyear_gid)
);
CREATE TABLE IF NOT EXISTS meltabex.adm_mst_tsequence (
  sequence_code varchar(16) NOT NULL,
  finyear varchar(8) NOT NULL,
  sequence_flag char(1) DEFAULT 'N',
  sequence_curval int DEFAULT 0,
  PRIMARY KEY (sequence_code, finyear)
);
CREATE TABLE IF NOT EXISTS meltabex.hrm_mst_tbranch (
  branch_gid varchar(32) NOT NULL,
  waworkspace_id varchar(64),
  wachannel_id varchar(64),
  bird_token varchar(255),
  waphone_number varchar(32),
  PRIMARY KEY (branch_gid)
);
CREATE TABLE IF NOT EXISTS meltabex.otl_trn_twhatsapptemplate (
  template_message_purpose varchar(64) NOT NULL,
  branch_gid varchar(32) NOT NULL,
  project_id varchar(64),
  version_id varchar(64),
  PRIMARY KEY (template_message_purpose, branch_gid)
);
CREATE TABLE IF NOT EXISTS meltabex.otl_mst_onboardform (
  bussiness_nameprefix varchar(64) NOT NULL,
  status char(1),
  version varchar(16),
  PRIMARY KEY (bussiness_nameprefix)
);
CREATE TABLE IF NOT EXISTS meltabex.otl_trn_tkotmyorders (
  kot_gid varchar(32) NOT NULL,
  currency varchar(8),
  order_id varchar(32),
  c_code varchar(64),
  branch_gid varchar(32),
  branch_name varchar(255),
  line_items_total decimal(12,2),
  kot_delivery_charges decimal(12,2),
  kot_tot_price decimal(12,2),
  customer_phone varchar(32),
  contactperson_name varchar(255),
  address varchar(1024),
  order_type varchar(32),
  payment_link varchar(255),
  deliveryOrder_id varchar(64),
  tracking_link varchar(255),
  paymentupdated_date varchar(32),
  created_date varchar(32),
  created_by varchar(32)
);
CREATE TABLE IF NOT EXISTS meltabex.otl_mst_tpayment (
  payment_gateway varchar(32) NOT NULL,
  key1 varchar(255),
  key2 varchar(255),
  PRIMARY KEY (payment_gateway)
);
CREATE TABLE IF NOT EXISTS meltabex.otl_mst_tpaymentnumber (
  mobilenumber varchar(32) NOT NULL,
  name varchar(255),
  status char(1),
  role varchar(32),
  PRIMARY KEY (mobilenumber)
);
CREATE TABLE IF NOT EXISTS meltabex.otl_trn_tpayment (
  payment_gid varchar(32) NOT NULL,
  region varchar(64),
  bussiness_ownername varchar(255),
  bussiness_name varchar(255),
  bussiness_mobilenumber varchar(32),
  details varchar(1024),
  payment_gateway varchar(32),
  raisedby_number varchar(32),
  paid_amount decimal(12,2),
  raised_date datetime,
  payment_link varchar(255),
  payment_id varchar(64),
  payment_flag char(1) DEFAULT 'N',
  branch_gid varchar(32),
  payment_status varchar(16) DEFAULT 'Pending',
  paid_on datetime,
  status char(1) DEFAULT 'N',
  send_confirmation char(1) DEFAULT 'N',
  PRIMARY KEY (payment_gid)
);
CREATE TABLE IF NOT EXISTS talrino.adm_mst_tserver (
  server_gid varchar(16) NOT NULL,
  server_status varchar(16),
  hosting_details varchar(1024),
  PRIMARY KEY (server_gid)
);
CREATE TABLE IF NOT EXISTS dortavex_wos.wos_users_details (
  user_gid varchar(32) NOT NULL,
  c_code varchar(64),
  user_status int,
  location varchar(64),
  country varchar(64),
  latitude varchar(32),
  longitude varchar(32),
  user_pincode int,
  user_radius double,
  PRIMARY KEY (user_gid)
);
CREATE TABLE IF NOT EXISTS dortavex_wos.which_uses_delivery (
  user_gid varchar(32) NOT NULL,
  DeliveryType int NOT NULL,
  isactive_wud int,
  PRIMARY KEY (user_gid, DeliveryType)
);
CREATE TABLE IF NOT EXISTS dortavex_wos.wos_radius_setting (
  c_code varchar(64) NOT NULL,
  DelType int NOT NULL,
  isactive_wrs int,
  radius_km double,
  WOut_ET int,
  W_ET int,
  P_ET int,
  PRIMARY KEY (c_code, DelType)
);
CREATE TABLE IF NOT EXISTS dortavex_wos.mdl_wos_pincode_setting (
  user_gid varchar(32) NOT NULL,
  pincode varchar(16) NOT NULL,
  isactive_wps int,
  PRIMARY KEY (user_gid, pincode)
);
INSERT IGNORE INTO meltabex.adm_mst_tyearendactivities (finyear_gid, fyear_start) VALUES (1, '2025-04-01');
INSERT IGNORE INTO meltabex.adm_mst_tsequence (sequence_code, finyear, sequence_flag, sequence_curval) VALUES ('SIPT', '2025', 'N', 0), ('RQST', '2025', 'N', 0);
INSERT IGNORE INTO meltabex.hrm_mst_tbranch (branch_gid, waworkspace_id, wachannel_id, bird_token, waphone_number) VALUES
('HBRM0100', 'ws-wos-common', 'ch-wos-common', 'AccessKey wos-common-key', '+919800000100');
INSERT IGNORE INTO meltabex.otl_trn_twhatsapptemplate (template_message_purpose, branch_gid, project_id, version_id) VALUES
('RAZORPAY PAYMENT REQUEST', 'HBRM0100', 'tpl-rzp-request', 'v1'), ('STRIPE PAYMENT REQUEST', 'HBRM0100', 'tpl-stripe-request', 'v1'),
('PAYMENT RAISED', 'HBRM0100', 'tpl-payment-raised', 'v1'), ('PAYMENT CONFIRM', 'HBRM0100', 'tpl-payment-confirm', 'v1');
INSERT IGNORE INTO meltabex.otl_mst_tpayment (payment_gateway, key1, key2) VALUES ('RAZORPAY', 'rzp_test_wos', 'wos_secret'), ('STRIPE', 'sk_test_wos', '');
INSERT IGNORE INTO meltabex.otl_mst_tpaymentnumber (mobilenumber, name, status, role) VALUES ('+919800000101', 'Payments Owner', 'Y', 'Owner');
INSERT IGNORE INTO meltabex.otl_mst_onboardform (bussiness_nameprefix, status, version) VALUES ('demo', 'Y', 'Live');
INSERT IGNORE INTO talrino.adm_mst_tserver (server_gid, server_status, hosting_details) VALUES
('1006', 'Open', 'Server=127.0.0.1;Port=3306;Uid=storyboard;Pwd=storyboard;SslMode=None;Convert Zero Datetime=True;');
INSERT IGNORE INTO dortavex_wos.wos_users_details (user_gid, c_code, user_status, location, country, latitude, longitude, user_pincode, user_radius) VALUES
('WUSR0001', 'demo', 1, 'india', 'India', '13.0418', '80.2341', 600017, 2), ('WUSR0002', 'demo', 1, 'india', 'India', '12.9352', '77.6245', 560034, 2);
INSERT IGNORE INTO dortavex_wos.which_uses_delivery (user_gid, DeliveryType, isactive_wud) VALUES ('WUSR0001', 0, 1), ('WUSR0002', 0, 1);
INSERT IGNORE INTO dortavex_wos.wos_radius_setting (c_code, DelType, isactive_wrs, radius_km, WOut_ET, W_ET, P_ET) VALUES ('demo', 0, 1, 3, 45, 30, 20);
INSERT IGNORE INTO dortavex_wos.mdl_wos_pincode_setting (user_gid, pincode, isactive_wps) VALUES ('WUSR0001', '600017', 1), ('WUSR0002', '560034', 1);
