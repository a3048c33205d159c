-- Stored procedures of the default database (storyboard, AuthConn) that the logins call. Each stores the bearer token
-- against the user of its role whose email and stored password match, in the shop's database the company code names,
-- and returns that user's gid: no row when none matches.
USE storyboard;
DELIMITER $$

CREATE OR REPLACE PROCEDURE adm_mst_spstoretoken(p_table varchar(64), p_gid varchar(64), p_token text, p_email varchar(255), p_password varchar(255), p_company_code varchar(64))
BEGIN
  DECLARE v_table text DEFAULT CONCAT('`', REPLACE(p_company_code, '`', '``'), '`.', p_table);
  EXECUTE IMMEDIATE CONCAT('UPDATE ', v_table, ' SET token = ? WHERE email_id = ? AND password = ?') USING p_token, p_email, p_password;
  EXECUTE IMMEDIATE CONCAT('SELECT ', p_gid, ' FROM ', v_table, ' WHERE email_id = ? AND password = ?') USING p_email, p_password;
END$$

CREATE OR REPLACE PROCEDURE adm_mst_spactualbuyerstoretoken(p_token text, p_email varchar(255), p_password varchar(255), p_company_code varchar(64))
  CALL adm_mst_spstoretoken('bsb_mst_tbuyerlogindtl', 'buyer_gid', p_token, p_email, p_password, p_company_code)$$

CREATE OR REPLACE PROCEDURE adm_mst_spanchorbuyerstoretoken(p_token text, p_email varchar(255), p_password varchar(255), p_company_code varchar(64))
  CALL adm_mst_spstoretoken('bsb_mst_tanchorbuyer', 'anchorbuyer_gid', p_token, p_email, p_password, p_company_code)$$

CREATE OR REPLACE PROCEDURE adm_mst_spinstitutionstoretoken(p_token text, p_email varchar(255), p_password varchar(255), p_company_code varchar(64))
  CALL adm_mst_spstoretoken('bsb_mst_tinstitution', 'institution_gid', p_token, p_email, p_password, p_company_code)$$

CREATE OR REPLACE PROCEDURE adm_mst_spanchorsupplierstoretoken(p_token text, p_email varchar(255), p_password varchar(255), p_company_code varchar(64))
  CALL adm_mst_spstoretoken('bsb_mst_tanchorsupplier', 'anchorsupplier_gid', p_token, p_email, p_password, p_company_code)$$

DELIMITER ;
