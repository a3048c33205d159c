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
  owner_number varchar(255),
  msgsend_owner char(1) DEFAULT 'N',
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
  onboard_gid int NOT NULL AUTO_INCREMENT UNIQUE,
  branch_gid varchar(32),
  bussiness_name varchar(255),
  bussiness_ownername varchar(255),
  bussiness_mobilenumber varchar(32),
  bussiness_email varchar(255),
  bussiness_address varchar(1024),
  bussiness_category varchar(128),
  bussiness_type varchar(128),
  raisedby_number varchar(32),
  raised_date datetime,
  bussiness_delivery varchar(128),
  opt_in varchar(8),
  Onboard_stauts varchar(32),
  partner_id varchar(32),
  country varchar(64),
  shop_no varchar(32),
  payment_gateway varchar(32),
  key1 varchar(255),
  businesspan_image varchar(1024),
  businessgst_image varchar(1024),
  agreement_url varchar(1024),
  poster varchar(1024),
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

-- Merchant sign-up (api/WosOnline/detawoonboardform): the server registries of vcxcontroller and talrino name this machine's
-- MariaDB, the new shop is registered in storyboard.adm_mst_tconsumerdb and in talrino's script log and consumers, its shop
-- number comes from meltabex's SHN sequence, and the common branch HBRM0100 sends the sign-up and menu messages.
CREATE DATABASE IF NOT EXISTS vcxcontroller;
CREATE DATABASE IF NOT EXISTS ralmemex;
CREATE TABLE IF NOT EXISTS vcxcontroller.adm_mst_tserver (
  server_gid varchar(16) NOT NULL,
  server_status varchar(16),
  hosting_details varchar(1024),
  PRIMARY KEY (server_gid)
);
CREATE TABLE IF NOT EXISTS storyboard.adm_mst_tconsumerdb (
  company_code varchar(64) NOT NULL,
  server_name varchar(255),
  db_name varchar(64),
  user_name varchar(64),
  password varchar(255),
  connection_string varchar(1024),
  created_date date,
  created_by varchar(32),
  PRIMARY KEY (company_code)
);
CREATE TABLE IF NOT EXISTS talrino.adm_mst_tcompany (
  company_gid varchar(32) NOT NULL,
  company_code varchar(64),
  PRIMARY KEY (company_gid)
);
CREATE TABLE IF NOT EXISTS talrino.adm_mst_tyearendactivities (
  finyear_gid int NOT NULL AUTO_INCREMENT,
  fyear_start date,
  PRIMARY KEY (finyear_gid)
);
CREATE TABLE IF NOT EXISTS talrino.adm_mst_tsequence (
  sequence_code varchar(16) NOT NULL,
  finyear varchar(8) NOT NULL,
  sequence_flag char(1) DEFAULT 'N',
  sequence_curval int DEFAULT 0,
  PRIMARY KEY (sequence_code, finyear)
);
CREATE TABLE IF NOT EXISTS talrino.sub_mst_tdynamicdbscriptmanagement (
  dynamicdbscriptmanagement_gid varchar(32) NOT NULL,
  module_name varchar(64),
  company_code varchar(64),
  server_name varchar(255),
  productmodule_name varchar(64),
  category varchar(128),
  created_by varchar(32),
  created_date datetime,
  PRIMARY KEY (dynamicdbscriptmanagement_gid)
);
CREATE TABLE IF NOT EXISTS talrino.adm_mst_tconsumer (
  company_code varchar(64) NOT NULL,
  server_gid varchar(16),
  server_name varchar(255),
  start_date datetime,
  consumer_url varchar(255),
  subscription_details varchar(64),
  created_by varchar(32),
  created_date datetime,
  status char(1),
  PRIMARY KEY (company_code)
);
CREATE TABLE IF NOT EXISTS meltabex.adm_mst_tcompany (
  company_gid varchar(32) NOT NULL,
  company_code varchar(64),
  company_mail varchar(255),
  pop_server varchar(255),
  pop_port int,
  pop_username varchar(255),
  pop_password varchar(255),
  PRIMARY KEY (company_gid)
);
INSERT IGNORE INTO vcxcontroller.adm_mst_tserver (server_gid, server_status, hosting_details) VALUES
('1006', 'Open', 'Server=127.0.0.1;Port=3306;Uid=storyboard;Pwd=storyboard;SslMode=None;Convert Zero Datetime=True;');
INSERT IGNORE INTO talrino.adm_mst_tserver (server_gid, server_status, hosting_details) VALUES
('1024', 'Open', 'Server=127.0.0.1;Port=3306;Uid=storyboard;Pwd=storyboard;SslMode=None;Convert Zero Datetime=True;');
INSERT IGNORE INTO talrino.adm_mst_tcompany (company_gid, company_code) VALUES ('1', 'talrino');
INSERT IGNORE INTO talrino.adm_mst_tyearendactivities (finyear_gid, fyear_start) VALUES (1, '2025-04-01');
INSERT IGNORE INTO talrino.adm_mst_tsequence (sequence_code, finyear, sequence_flag, sequence_curval) VALUES ('DYNA', '2025', 'N', 0);
INSERT IGNORE INTO meltabex.adm_mst_tcompany (company_gid, company_code, company_mail, pop_server, pop_port, pop_username, pop_password) VALUES
('1', 'meltabex', 'onboarding@storyboard.test', 'localhost', 1025, 'onboarding@storyboard.test', 'onboarding-mail');
INSERT IGNORE INTO meltabex.adm_mst_tsequence (sequence_code, finyear, sequence_flag, sequence_curval) VALUES ('SHN', '2025', 'N', 0);
UPDATE meltabex.hrm_mst_tbranch SET owner_number = '+919800000102,+919800000103', msgsend_owner = 'Y' WHERE branch_gid = 'HBRM0100';
INSERT IGNORE INTO meltabex.otl_trn_twhatsapptemplate (template_message_purpose, branch_gid, project_id, version_id) VALUES
('SIGN UP RECEIVED', 'HBRM0100', 'tpl-signup-received', 'v1'), ('MENU URL', 'HBRM0100', 'tpl-menu-url', 'v1');

-- Referral OTP (api/WosOnline/sendotpmessage, verifyotpmessage): the referred friends and their OTP, sent with the common branch's template.
CREATE TABLE IF NOT EXISTS meltabex.otl_mst_wosreferfriends (
  customer_phone varchar(32) NOT NULL,
  name varchar(255),
  email_id varchar(255),
  created_by varchar(32),
  created_date datetime,
  otp varchar(8),
  PRIMARY KEY (customer_phone)
);
INSERT IGNORE INTO meltabex.otl_trn_twhatsapptemplate (template_message_purpose, branch_gid, project_id, version_id) VALUES ('REFERRAL OTP', 'HBRM0100', 'tpl-referral-otp', 'v1');

-- Product import (api/WosOnline/ImportExcel): the product image library it picks images from (detawo, through WosINDConn), the
-- tax-to-product ids of the default database (GetMasterGID_SP), and the onboarding's temporary products (Getproducttemplist).
CREATE TABLE IF NOT EXISTS detawo.otl_mst_tproductimagedtl (
  productdtl_name varchar(255) NOT NULL,
  image_url varchar(1024),
  PRIMARY KEY (productdtl_name)
);
CREATE TABLE IF NOT EXISTS storyboard.adm_mst_tyearendactivities (
  finyear_gid int NOT NULL AUTO_INCREMENT,
  fyear_start date,
  PRIMARY KEY (finyear_gid)
);
CREATE TABLE IF NOT EXISTS storyboard.adm_mst_tsequence (
  sequence_code varchar(16) NOT NULL,
  finyear varchar(8) NOT NULL,
  sequence_flag char(1) DEFAULT 'N',
  sequence_curval int DEFAULT 0,
  PRIMARY KEY (sequence_code, finyear)
);
CREATE TABLE IF NOT EXISTS meltabex.pmr_tmp_tproduct (
  product_gid varchar(32) NOT NULL,
  product_code varchar(64),
  product_name varchar(255),
  productuom_gid varchar(32),
  productuom_name varchar(255),
  branch_gid varchar(32),
  product_price decimal(12,2),
  cost_price decimal(12,2),
  productgroup_name varchar(255),
  product_image varchar(1024),
  c_code varchar(64),
  PRIMARY KEY (product_gid)
);
INSERT IGNORE INTO detawo.otl_mst_tproductimagedtl (productdtl_name, image_url) VALUES
('Kara Boondi', 'http://127.0.0.1:10000/devstoreaccount1/storyboard/products/kara-boondi.png'),
('defaultimage', 'http://127.0.0.1:10000/devstoreaccount1/storyboard/products/default.png');
INSERT IGNORE INTO storyboard.adm_mst_tyearendactivities (finyear_gid, fyear_start) VALUES (1, '2025-04-01');
INSERT IGNORE INTO storyboard.adm_mst_tsequence (sequence_code, finyear, sequence_flag, sequence_curval) VALUES ('TS2P', '2025', 'N', 0);

-- Channel partners (api/WosOnline/addchannelpartner, checkchannelpartner), numbered one after another.
CREATE TABLE IF NOT EXISTS meltabex.otl_trn_channelpartner (
  partner_id int NOT NULL,
  partner_name varchar(255),
  partner_phone varchar(32),
  created_by varchar(32),
  created_date datetime,
  type char(1),
  PRIMARY KEY (partner_id, type)
);

-- Agreement (api/WosOnline/wosagreementmetadata, wosagreementsubmit, AgreementSend): the agreement's terms and template for the
-- shops of India, mailed (CC agreement_mail) through the common company's mail account (maildev, STARTTLS) and sent on WhatsApp.
CREATE TABLE IF NOT EXISTS meltabex.otl_mst_tagreementmetadata (
  region varchar(64) NOT NULL,
  alais_name varchar(255),
  company_name varchar(255),
  address varchar(1024),
  currency varchar(8),
  cost int,
  tax varchar(64),
  l3support_number varchar(32),
  l3support_mail varchar(255),
  website varchar(255),
  login_url varchar(255),
  support_timing varchar(255),
  logo varchar(1024),
  agreement_mail varchar(1024),
  agreement_body text,
  PRIMARY KEY (region)
);
CREATE TABLE IF NOT EXISTS meltabex.wos_mst_tagreementtemplate (
  region_name varchar(64) NOT NULL,
  agreement_content text,
  PRIMARY KEY (region_name)
);
INSERT IGNORE INTO meltabex.otl_mst_tagreementmetadata (region, alais_name, company_name, address, currency, cost, tax, l3support_number, l3support_mail, website, login_url,
  support_timing, logo, agreement_mail, agreement_body) VALUES
('India', 'WOS', 'Storyboard Technologies', '1 Mount Road, Chennai 600002', 'INR', 4999, '18% GST', '+914400000100', 'support@storyboard.test', 'https://storyboard.test',
  'https://storyboard.test/login', '9 am to 9 pm', 'https://storyboard.test/logo.png', 'onboarding@storyboard.test,accounts@storyboard.test',
  '<p>Dear {{business_owner_name}},</p><p>Welcome to WOS. Your signed agreement: <a href="{{agreement_url}}">agreement</a></p>');
INSERT IGNORE INTO meltabex.wos_mst_tagreementtemplate (region_name, agreement_content) VALUES
('India', 'Agreement of {{date}} ({{month}}) between {{company_name}} ({{alais_name}}), {{address}}, and {{bussiness_name}}, {{bussiness_address}}, owned by {{bussiness_ownername}}: {{currency}} {{cost}} a month plus {{tax}}. Support {{l3support_number}} / {{l3support_mail}}, {{support_timing}}; {{website}}, login at {{login_url}}. {{logo}}');
INSERT IGNORE INTO meltabex.otl_trn_twhatsapptemplate (template_message_purpose, branch_gid, project_id, version_id) VALUES ('AGREEMENT PDF', 'HBRM0100', 'tpl-agreement-pdf', 'v1');
