CREATE TABLE adm_mst_tcompany (
  company_gid varchar(32) NOT NULL,
  company_code varchar(64),
  company_name varchar(255),
  pincode_base char(1) DEFAULT 'N',
  roundoffweight char(1) DEFAULT 'N',
  company_mail varchar(255),
  pop_server varchar(255),
  pop_port int,
  pop_username varchar(255),
  pop_password varchar(255),
  finyear_start date,
  finyear_end date,
  company_phone varchar(32),
  contact_person varchar(255),
  auth_code varchar(255),
  salary_startdate date,
  enable_kot char(1),
  google_maps_key varchar(255),
  channelpartner_prefix varchar(64),
  condition_flag char(1),
  setting_flag char(1),
  wosaccept_num varchar(32),
  PRIMARY KEY (company_gid)
);

CREATE TABLE adm_mst_tyearendactivities (
  finyear_gid int NOT NULL AUTO_INCREMENT,
  fyear_start date,
  PRIMARY KEY (finyear_gid)
);

CREATE TABLE adm_mst_tsequence (
  sequence_code varchar(16) NOT NULL,
  finyear varchar(8) NOT NULL,
  sequence_flag char(1) DEFAULT 'N',
  sequence_curval int DEFAULT 0,
  sequence_format varchar(64),
  delimeter varchar(8),
  year_flag char(1),
  month_flag char(1),
  branch_flag char(1),
  department_flag char(1),
  location_flag char(1),
  company_code varchar(64),
  runningno_prefix varchar(16),
  PRIMARY KEY (sequence_code, finyear)
);

CREATE TABLE hrm_mst_tbranch (
  branch_gid varchar(32) NOT NULL,
  branch_name varchar(255),
  payment_gateway varchar(32),
  key1 varchar(255),
  key2 varchar(255),
  promo_flag char(1) DEFAULT 'N',
  addon1 varchar(16) DEFAULT '0',
  default_tot_amount varchar(16) DEFAULT '0',
  split_flag char(1) DEFAULT 'N',
  delivery_partner varchar(32),
  adjust_flag char(1) DEFAULT 'N',
  adjust_amount decimal(12,2) DEFAULT 0,
  addon2 varchar(16) DEFAULT '0',
  additional_charges char(1) DEFAULT 'N',
  address1 varchar(255),
  manager_number varchar(32),
  latitude_from varchar(32),
  longitude_from varchar(32),
  package_content varchar(255),
  delivery_token varchar(255),
  delivery_partner_token varchar(255),
  secret_token varchar(255),
  client_id varchar(64),
  msexpiry_date datetime,
  porter_req_id varchar(64),
  default_delivery_charges varchar(16) DEFAULT '0',
  order_value varchar(16) DEFAULT '0',
  gateway_variation varchar(32),
  charges_amount decimal(12,2) DEFAULT 0,
  charges_amount_flag char(1) DEFAULT 'N',
  waworkspace_id varchar(64),
  created_date datetime,
  waaccess_token varchar(255),
  wacatalouge_id varchar(64),
  meta_phone_id varchar(64),
  wachannel_id varchar(64),
  bird_token varchar(255),
  waphone_number varchar(32),
  msgsend_manger char(1) DEFAULT 'N',
  msgsend_owner char(1) DEFAULT 'N',
  owner_number varchar(255),
  PP_flag char(1) DEFAULT 'N',
  owner_project_id varchar(64),
  owner_version_id varchar(64),
  confirm_mail char(1) DEFAULT 'N',
  manager_mail varchar(255),
  pp_app_key varchar(255),
  pp_app_secret varchar(255),
  pp_access_token varchar(255),
  pp_restid varchar(64),
  eposnow_token varchar(255),
  branch_location varchar(255),
  order_detailsmsg char(1) DEFAULT 'N',
  upi_id varchar(64),
  upi_project_id varchar(64),
  upi_version_id varchar(64),
  branch_logo_path varchar(255),
  authorized_sign_path varchar(255),
  PRIMARY KEY (branch_gid)
);

CREATE TABLE otl_trn_tkot (
  kot_gid varchar(32) NOT NULL,
  branch_gid varchar(32),
  order_type varchar(32),
  kot_tot_price decimal(12,2) DEFAULT 0,
  line_items_total decimal(12,2) DEFAULT 0,
  kot_delivery_charges decimal(12,2) DEFAULT 0,
  old_delivery_cost decimal(12,2) DEFAULT 0,
  addon_charges decimal(12,2) DEFAULT 0,
  discount_amount decimal(12,2) DEFAULT 0,
  promo_code varchar(64),
  payment_link varchar(255),
  pincode varchar(16),
  address varchar(1024),
  contactperson_name varchar(255),
  customer_phone varchar(32),
  order_instructions varchar(1024),
  contact_email varchar(255),
  dayof_delivery varchar(64),
  opt_in varchar(8),
  latitude_to varchar(32),
  longitude_to varchar(32),
  delivery_fee_amount decimal(12,2),
  deliveryOrder_id varchar(64),
  order_creation char(1) DEFAULT 'N',
  estimated_pickup_time varchar(64),
  delivery_km decimal(12,2),
  order_id varchar(32),
  source char(1),
  created_date datetime,
  created_by varchar(32),
  payment_method varchar(32),
  order_status varchar(32),
  contact_id varchar(64),
  PP_order char(1) DEFAULT 'N',
  payment_message char(1) DEFAULT 'N',
  general_details varchar(512),
  manager_message char(1) DEFAULT 'N',
  owner_message char(1) DEFAULT 'N',
  mail_sent char(1) DEFAULT 'N',
  tracking_link varchar(255),
  paymentupdated_date datetime,
  message_id varchar(64),
  payment_id varchar(64),
  payment_status varchar(16),
  dp_order varchar(64),
  table_number varchar(16),
  PRIMARY KEY (kot_gid)
);

CREATE TABLE otl_mst_tpromocode (
  promo_code varchar(64) NOT NULL,
  discount_amount decimal(12,2) DEFAULT 0,
  min_amount decimal(12,2) DEFAULT 0,
  max_amount decimal(12,2) DEFAULT 0,
  is_percentage char(1) DEFAULT 'N',
  status char(1) DEFAULT 'Y',
  end_date datetime,
  PRIMARY KEY (promo_code)
);

CREATE TABLE otl_trn_paymentlinkaccounts (
  account_id varchar(64),
  branch_gid varchar(32),
  acc_type varchar(32),
  name varchar(255),
  phone_no varchar(32),
  email varchar(255),
  bank_name varchar(255),
  bank_branch varchar(255),
  account_no varchar(64),
  ifsc_code varchar(32),
  created_by varchar(32),
  created_date datetime
);

CREATE TABLE adm_mst_tpincode (
  pincode_code varchar(16) NOT NULL,
  deliverycost decimal(12,2) DEFAULT 0,
  branch_gid varchar(32) NOT NULL DEFAULT '',
  latitude varchar(32),
  longitude varchar(32),
  h3_index varchar(16),
  city_h3_index varchar(16),
  created_date datetime,
  zone_gid varchar(32),
  PRIMARY KEY (pincode_code, branch_gid)
);

CREATE TABLE otl_trn_tshippingconfig (
  branch_gid varchar(32) NOT NULL,
  min_amount decimal(12,2) DEFAULT 0,
  max_amount decimal(12,2) DEFAULT 0,
  min_delivery_charges decimal(12,2) DEFAULT 0,
  max_delivery_charges decimal(12,2) DEFAULT 0,
  default_kg decimal(12,3) DEFAULT 0,
  kg_per_price decimal(12,2) DEFAULT 0,
  PRIMARY KEY (branch_gid)
);

CREATE TABLE otl_trn_additionalcharges (
  branch_gid varchar(32) NOT NULL,
  order_type varchar(32) NOT NULL,
  name varchar(255),
  service_charges decimal(12,2) DEFAULT 0,
  PRIMARY KEY (branch_gid, order_type)
);

CREATE TABLE bsb_mst_tinstitution (
  institution_gid varchar(32) NOT NULL,
  email_id varchar(255),
  password varchar(1024),
  passwordtext varchar(255),
  forgot_code varchar(16),
  token text,
  status char(1) DEFAULT 'Y',
  PRIMARY KEY (institution_gid)
);

CREATE TABLE bsb_mst_tanchorsupplier (
  anchorsupplier_gid varchar(32) NOT NULL,
  institution_gid varchar(32),
  email_id varchar(255),
  password varchar(1024),
  passwordtext varchar(255),
  forgot_code varchar(16),
  token text,
  status char(1) DEFAULT 'Y',
  PRIMARY KEY (anchorsupplier_gid)
);

CREATE TABLE bsb_mst_tanchorsupplierforinstitution (
  anchorsupplier_gid varchar(32) NOT NULL,
  institution_gid varchar(32) NOT NULL,
  status char(1) DEFAULT 'Y',
  PRIMARY KEY (anchorsupplier_gid, institution_gid)
);

CREATE TABLE bsb_mst_tanchorbuyer (
  anchorbuyer_gid varchar(32) NOT NULL,
  institution_gid varchar(32),
  email_id varchar(255),
  password varchar(1024),
  passwordtext varchar(255),
  forgot_code varchar(16),
  token text,
  status char(1) DEFAULT 'Y',
  PRIMARY KEY (anchorbuyer_gid)
);

CREATE TABLE bsb_mst_tanchorbuyerforinstitution (
  anchorbuyer_gid varchar(32) NOT NULL,
  institution_gid varchar(32) NOT NULL,
  status char(1) DEFAULT 'Y',
  PRIMARY KEY (anchorbuyer_gid, institution_gid)
);

CREATE TABLE bsb_mst_tbuyerlogindtl (
  buyer_gid varchar(32) NOT NULL,
  email_id varchar(255),
  password varchar(1024),
  passwordtext varchar(255),
  forgot_code varchar(16),
  token text,
  PRIMARY KEY (buyer_gid)
);

CREATE TABLE bsb_mst_tanchorsuppliertagbuyer (
  buyer_gid varchar(32) NOT NULL,
  anchorsupplier_gid varchar(32) NOT NULL,
  status char(1) DEFAULT 'Y',
  PRIMARY KEY (buyer_gid, anchorsupplier_gid)

);

CREATE TABLE pmr_mst_tproduct (
  product_gid varchar(32) NOT NULL,
  product_name varchar(255),
  product_weight decimal(12,3) DEFAULT 0,
  product_code varchar(64),
  product_image varchar(1024),
  product_desc varchar(1024),
  productgroup_gid varchar(32),
  productuom_gid varchar(32),
  customerproduct_code varchar(64),
  producttype_name varchar(64),
  producttype_gid varchar(32),
  status varchar(8),
  cost_price decimal(12,2),
  mrp_price decimal(12,2),
  strike_price decimal(12,2),
  tax_gid varchar(32),
  tax_gid1 varchar(32),
  serial_flag char(1),
  serialtracking_flag char(1),
  created_by varchar(32),
  created_date datetime,
  PRIMARY KEY (product_gid)
);

CREATE TABLE otl_trn_branch2product (
  branch2product_gid varchar(32) NOT NULL,
  product_gid varchar(32),
  branch_gid varchar(32),
  cost_price decimal(12,2),
  created_by varchar(32),
  created_date datetime,
  whatsapp_id varchar(64),
  whatsappstock_status char(1),
  whatsapp_price decimal(12,2),
  Website_flag char(1),
  PRIMARY KEY (branch2product_gid)
);

CREATE TABLE otl_trn_tkotdtl (
  kot_gid varchar(32) NOT NULL,
  kot_product_gid varchar(32) NOT NULL,
  product_quantity int DEFAULT 0,
  kot_product_price decimal(12,2) DEFAULT 0,
  product_amount decimal(12,2) DEFAULT 0,
  currency varchar(8),
  created_date datetime,
  created_by varchar(32),
  stock_status char(1) DEFAULT 'Y',
  PRIMARY KEY (kot_gid, kot_product_gid)
);

CREATE TABLE crm_trn_twhatsappmessages (
  message_id varchar(64) NOT NULL,
  branch_gid varchar(32),
  contact_id varchar(64),
  direction varchar(16),
  type varchar(32),
  message_text text,
  lat varchar(32),
  lon varchar(32),
  content_type varchar(128),
  status varchar(32),
  created_date datetime,
  PRIMARY KEY (message_id)
);

CREATE TABLE crm_smm_whatsapp (
  wvalue varchar(32) NOT NULL,
  branch_gid varchar(32) NOT NULL,
  B2B char(1) DEFAULT 'N',
  id varchar(64),
  displayName varchar(255),
  wkey varchar(32),
  created_date datetime,
  PRIMARY KEY (wvalue, branch_gid)
);

CREATE TABLE otl_mst_tonlineordertype (
  branch_gid varchar(32) NOT NULL,
  order_type varchar(32) NOT NULL,
  PRIMARY KEY (branch_gid, order_type)
);

CREATE TABLE otl_trn_twhatsapptemplate (
  template_message_purpose varchar(64) NOT NULL,
  branch_gid varchar(32) NOT NULL,
  project_id varchar(64),
  version_id varchar(64),
  PRIMARY KEY (template_message_purpose, branch_gid)

);

CREATE TABLE crm_trn_tfiles (
  file_gid varchar(32) NOT NULL,
  message_gid varchar(64),
  branch_gid varchar(32),
  contact_gid varchar(64),
  document_name varchar(255),
  document_path varchar(512),
  PRIMARY KEY (file_gid)
);

CREATE TABLE otl_trn_branch2productstock (
  product_gid varchar(64) NOT NULL,
  branch_gid varchar(32) NOT NULL,
  PRIMARY KEY (product_gid, branch_gid)
);

CREATE TABLE crm_trn_tcurrencyexchange (
  symbol varchar(8) NOT NULL,
  default_currency char(1) DEFAULT 'N',
  currencyexchange_gid varchar(32),
  currency_code varchar(8),
  country varchar(64),
  PRIMARY KEY (symbol)
);

CREATE TABLE otl_mst_whatsappkeys (
  waworkspace_id varchar(64) NOT NULL,
  waaccess_token varchar(255),
  wacatalouge_id varchar(64),
  manager_number varchar(32),
  meta_phone_id varchar(64),
  wachannel_id varchar(64),
  bird_token varchar(255),
  PRIMARY KEY (waworkspace_id)
);

CREATE TABLE vcx_mst_texpense2employee (
  employee_number varchar(32) NOT NULL,
  company_code varchar(64) NOT NULL,
  user_gid varchar(32),
  PRIMARY KEY (employee_number, company_code)
);

CREATE TABLE otl_trn_whatsappinvoice (
  pinvoice_gid varchar(32) NOT NULL,
  invoice_date date,
  customer_name varchar(255),
  customer_contactnumber varchar(32),
  customer_address varchar(1024),
  customer_email varchar(255),
  invoice_details text,
  qty_invoice int DEFAULT 1,
  invoice_amount varchar(32),
  raisedby_number varchar(32),
  raised_date datetime,
  branch_gid varchar(32),
  currency_gid varchar(32),
  currency_code varchar(8),
  payment_link varchar(1024),
  payment_id varchar(64),
  pdf_url varchar(1024),
  invoice_send char(1) DEFAULT 'N',
  payment_status varchar(16),
  paid_on datetime,
  payment_send char(1) DEFAULT 'N',
  PRIMARY KEY (pinvoice_gid)
);

CREATE TABLE adm_mst_tentity (
  entity_name varchar(255)
);

CREATE TABLE adm_mst_tuser (
  user_gid varchar(32) NOT NULL,
  user_code varchar(64),
  PRIMARY KEY (user_gid)
);

CREATE TABLE otl_trn_twebtoken (
  token_gid varchar(32) NOT NULL,
  mobile_number varchar(32),
  token varchar(64),
  branch_gid varchar(32),
  url_token varchar(1024),
  flag char(1),
  expiry_time datetime,
  created_date datetime,
  PRIMARY KEY (token_gid)
);

CREATE TABLE pmr_mst_tproductgroup (
  productgroup_gid varchar(32) NOT NULL,
  productgroup_code varchar(64),
  productgroup_name varchar(255),
  PRIMARY KEY (productgroup_gid)
);

CREATE TABLE pmr_mst_tproductuom (
  productuom_gid varchar(32) NOT NULL,
  productuom_code varchar(64),
  productuom_name varchar(255),
  productuomclass_gid varchar(32),
  PRIMARY KEY (productuom_gid)
);

CREATE TABLE acp_mst_ttaxsegment (
  taxsegment_gid varchar(32) NOT NULL,
  taxsegment_code varchar(64),
  taxsegment_name varchar(255),
  taxsegment_description varchar(255),
  reference_type varchar(32),
  active_flag char(1),
  created_by varchar(32),
  created_date date,
  PRIMARY KEY (taxsegment_gid)
);

CREATE TABLE acp_mst_ttax (
  tax_gid varchar(32) NOT NULL,
  taxsegment_gid varchar(32),
  tax_prefix varchar(64),
  percentage decimal(6,2),
  reference_type varchar(32),
  active_flag char(1),
  tax_name varchar(64),
  gl_code varchar(64),
  PRIMARY KEY (tax_gid)
);

CREATE TABLE acp_mst_ttaxsegment2product (
  taxsegment2product_gid varchar(32) NOT NULL,
  taxsegment_gid varchar(32),
  tax_gid varchar(32),
  tax_name varchar(64),
  tax_percentage decimal(6,2),
  product_gid varchar(32),
  created_by varchar(32),
  created_date date,
  PRIMARY KEY (taxsegment2product_gid)
);
