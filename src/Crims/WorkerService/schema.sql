-- Database, table and account of the worker service; the names match dbConnection in appsettings.json.
CREATE DATABASE IF NOT EXISTS crims;

CREATE TABLE IF NOT EXISTS crims.harkdiskdetails (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  Type VARCHAR(50),
  Description VARCHAR(255),
  IPAddress VARCHAR(100),
  UsedSpace VARCHAR(50),
  AvailabeSpace VARCHAR(50),
  OS VARCHAR(50),
  Remarks TEXT,
  Datetime DATETIME
);

CREATE USER IF NOT EXISTS '<db-user>'@'localhost' IDENTIFIED BY '<db-password>';
GRANT ALL PRIVILEGES ON crims.* TO '<db-user>'@'localhost';
