CREATE DATABASE IF NOT EXISTS storyboard;
CREATE USER IF NOT EXISTS 'storyboard'@'127.0.0.1' IDENTIFIED BY 'storyboard';
CREATE USER IF NOT EXISTS 'storyboard'@'localhost' IDENTIFIED BY 'storyboard';
GRANT ALL PRIVILEGES ON *.* TO 'storyboard'@'127.0.0.1';
GRANT ALL PRIVILEGES ON *.* TO 'storyboard'@'localhost';
FLUSH PRIVILEGES;
