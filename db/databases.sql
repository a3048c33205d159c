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
