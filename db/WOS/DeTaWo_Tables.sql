CREATE TABLE adm_mst_tcompany (
  company_gid varchar(32) NOT NULL,
  company_code varchar(64),
  company_name varchar(255),
  pincode_base char(1) DEFAULT 'N',
  roundoffweight char(1) DEFAULT 'N',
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
  default_delivery_charges varchar(16) DEFAULT '0',
  order_value varchar(16) DEFAULT '0',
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
  customer_phone varchar(32),
  pincode varchar(16),
  address varchar(512),
  contactperson_name varchar(255),
  order_instructions varchar(512),
  contact_email varchar(255),
  dayof_delivery varchar(64),
  opt_in varchar(8),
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
  account_id varchar(64) NOT NULL,
  branch_gid varchar(32),
  acc_type varchar(32),
  PRIMARY KEY (account_id)
);

CREATE TABLE adm_mst_tpincode (
  pincode_code varchar(16) NOT NULL,
  branch_gid varchar(32) NOT NULL,
  deliverycost decimal(12,2) DEFAULT 0,
  PRIMARY KEY (pincode_code, branch_gid)
);

CREATE TABLE pmr_mst_tproduct (
  product_gid varchar(32) NOT NULL,
  product_name varchar(255),
  product_weight decimal(12,3) DEFAULT 0,
  PRIMARY KEY (product_gid)
);

CREATE TABLE otl_trn_branch2product (
  branch2product_gid varchar(32) NOT NULL,
  product_gid varchar(32),
  PRIMARY KEY (branch2product_gid)
);

CREATE TABLE otl_trn_tkotdtl (
  kot_gid varchar(32) NOT NULL,
  kot_product_gid varchar(32) NOT NULL,
  product_quantity int DEFAULT 0,
  PRIMARY KEY (kot_gid, kot_product_gid)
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
  PRIMARY KEY (wvalue, branch_gid)
);
