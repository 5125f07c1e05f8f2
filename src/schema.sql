-- The service's database: readdata holds the values read from the PLC (one row per register id),
-- writedata the requests queued for the PLC. Every column is NOT NULL, since the service reads
-- each one with GetString.
CREATE DATABASE IF NOT EXISTS RybFerma;
USE RybFerma;

CREATE TABLE IF NOT EXISTS readdata (
  id INT NOT NULL PRIMARY KEY,
  Value INT NOT NULL DEFAULT 0,
  Value2 INT NOT NULL DEFAULT 0,
  Value3 INT NOT NULL DEFAULT 0,
  Value4 INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS writedata (
  idwritedata INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  id INT NOT NULL DEFAULT 0,
  slaveId INT NOT NULL DEFAULT 1,
  Register INT NOT NULL DEFAULT 0,
  TypeData INT NOT NULL DEFAULT 0,
  Value INT NOT NULL DEFAULT 0,
  Value2 INT NOT NULL DEFAULT 0,
  Value3 INT NOT NULL DEFAULT 0,
  Value4 INT NOT NULL DEFAULT 0,
  BitSeting BOOLEAN NOT NULL DEFAULT FALSE,
  NumBit INT NOT NULL DEFAULT 0,
  ValueBit BOOLEAN NOT NULL DEFAULT FALSE
);

CREATE USER IF NOT EXISTS 'rybferma'@'localhost' IDENTIFIED BY 'rybferma';
GRANT ALL PRIVILEGES ON RybFerma.* TO 'rybferma'@'localhost';
