-- Stand-in for SQL Server: the sample GP company TWO and the DYNAMICS system database,
-- with just the tables and columns that the sync service reads. Char keys are space-padded.
CREATE DATABASE DYNAMICS;
USE DYNAMICS;
CREATE TABLE DB_Upgrade (PRODID INT, db_verMajor INT, db_verMinor INT, db_verBuild INT, DEX_ROW_ID INT IDENTITY PRIMARY KEY);
INSERT INTO DB_Upgrade (PRODID, db_verMajor, db_verMinor, db_verBuild) VALUES (0, 18, 5, 1632), (258, 18, 5, 1600);
CREATE TABLE SY01500 (INTERID CHAR(5), CMPNYNAM CHAR(65), DEX_ROW_ID INT IDENTITY PRIMARY KEY);
INSERT INTO SY01500 (INTERID, CMPNYNAM) VALUES ('TWO  ', 'Fabrikam, Inc.');
CREATE DATABASE TWO;
USE TWO;
CREATE TABLE FI52003 (versionMajor INT, versionMinor INT, versionBuild INT, DEX_ROW_ID INT IDENTITY PRIMARY KEY);
INSERT INTO FI52003 (versionMajor, versionMinor, versionBuild) VALUES (3, 0, 12), (3, 1, 4);
CREATE TABLE SY03300 (PYMTRMID CHAR(21), DUETYPE SMALLINT, DUEDTDS SMALLINT, DISCTYPE SMALLINT, DISCDTDS SMALLINT, DSCDLRAM NUMERIC(19,5), DSCPCTAM SMALLINT, MODIFDT DATETIME, DEX_ROW_ID INT IDENTITY PRIMARY KEY);
INSERT INTO SY03300 (PYMTRMID, DUETYPE, DUEDTDS, DISCTYPE, DISCDTDS, DSCDLRAM, DSCPCTAM, MODIFDT) VALUES
  ('Net 30               ', 1, 30, 4, 0, 0, 0, GETUTCDATE() - 30),
  ('2% 10/Net 30         ', 1, 30, 1, 10, 0, 200, GETUTCDATE() - 30),
  ('EOM                  ', 2, 31, 4, 0, 0, 0, GETUTCDATE() - 30),
  ('$5 Off Net 15        ', 1, 15, 2, 15, 5, 0, GETUTCDATE() - 30),
  ('Discount Date        ', 3, 45, 3, 20, 0, 0, GETUTCDATE() - 30);
CREATE TABLE GL00100 (ACTINDX INT, ACTDESCR CHAR(51), ACTIVE SMALLINT, ACCTTYPE SMALLINT, PSTNGTYP SMALLINT, DSPLKUPS INT, DEX_ROW_TS DATETIME, DEX_ROW_ID INT IDENTITY PRIMARY KEY);
CREATE TABLE GL00105 (ACTINDX INT, ACTNUMST CHAR(129), DEX_ROW_ID INT IDENTITY PRIMARY KEY);
INSERT INTO GL00100 (ACTINDX, ACTDESCR, ACTIVE, ACCTTYPE, PSTNGTYP, DSPLKUPS, DEX_ROW_TS) VALUES
  (1, 'Cash - Operating Account', 1, 1, 0, 67108865, GETUTCDATE() - 30),
  (2, 'Accounts Payable', 1, 1, 0, 67108864, GETUTCDATE() - 30),
  (3, 'Office Supplies', 1, 1, 1, 1, GETUTCDATE() - 30),
  (4, 'Travel and Entertainment', 0, 1, 1, 67108864, GETUTCDATE() - 30),
  (5, 'Freight', 1, 1, 1, 67108864, GETUTCDATE() - 30),
  (6, 'Sales Tax Expense', 1, 1, 1, 67108864, GETUTCDATE() - 30),
  (7, 'Purchases Discounts', 1, 1, 1, 67108864, GETUTCDATE() - 30),
  (8, 'Postage and Delivery', 1, 1, 1, 67108864, GETUTCDATE() - 30);
INSERT INTO GL00105 (ACTINDX, ACTNUMST) VALUES
  (1, '000-1100-00'),
  (2, '000-2100-00'),
  (3, '000-6100-00'),
  (4, '000-6200-00'),
  (5, '000-6300-00'),
  (6, '000-6400-00'),
  (7, '000-6500-00'),
  (8, '000-6600-00');
CREATE TABLE PM00200 (VENDORID CHAR(15), VENDNAME CHAR(65), VNDCHKNM CHAR(65), PYMTRMID CHAR(21), VENDSTTS SMALLINT, VNDCLSID CHAR(11), VADCDTRO CHAR(15), PMPRCHIX INT, PMMSCHIX INT, PMFRTIDX INT, PMTAXIDX INT, PMTDSCIX INT, ACNMVNDR CHAR(21), DEX_ROW_TS DATETIME, DEX_ROW_ID INT IDENTITY PRIMARY KEY);
INSERT INTO PM00200 (VENDORID, VENDNAME, VNDCHKNM, PYMTRMID, VENDSTTS, VNDCLSID, VADCDTRO, PMPRCHIX, PMMSCHIX, PMFRTIDX, PMTAXIDX, PMTDSCIX, ACNMVNDR, DEX_ROW_TS) VALUES
  ('ACETRAVE0001   ', 'A Travel Company', 'A Travel Company', 'Net 30               ', 1, 'USA-ILMO   ', 'PRIMARY        ', 4, 3, 5, 6, 7, 'AC-1001              ', GETUTCDATE() - 30),
  ('ADVANCED0001   ', 'Advanced Office Systems', 'Advanced Office Systems', '2% 10/Net 30         ', 1, 'USA-ILMO   ', 'PRIMARY        ', 3, 3, 5, 6, 7, 'AD-2002              ', GETUTCDATE() - 30),
  ('ASSOCIAT0001   ', 'Associated Insurance', 'Associated Insurance', 'Net 30               ', 2, 'USA-ILMO   ', 'PRIMARY        ', 3, 0, 0, 0, 0, '                     ', GETUTCDATE() - 30),
  ('TEMPWORK0001   ', 'Temporary Workers Inc.', 'Temporary Workers Inc.', 'EOM                  ', 3, 'USA-ILMO   ', 'PRIMARY        ', 3, 0, 0, 0, 0, '                     ', GETUTCDATE() - 30),
  ('EMPLOYEE0001   ', 'Smith, Jane', 'Jane Smith', 'Net 30               ', 1, 'EMPLOYEE   ', 'PRIMARY        ', 3, 0, 0, 0, 0, '                     ', GETUTCDATE() - 30),
  ('NONAME0001     ', '', '', 'Net 30               ', 1, 'USA-ILMO   ', 'PRIMARY        ', 3, 0, 0, 0, 0, '                     ', GETUTCDATE() - 30),
  ('OREILLY0001    ', 'O''Reilly Freight', 'O''Reilly Freight', '$5 Off Net 15        ', 1, 'USA-TX     ', 'PRIMARY        ', 5, 0, 5, 0, 0, 'OR-77                ', GETUTCDATE() - 30);
CREATE TABLE PM00300 (VENDORID CHAR(15), ADRSCODE CHAR(15), ADDRESS1 CHAR(61), ADDRESS2 CHAR(61), ADDRESS3 CHAR(61), CITY CHAR(35), STATE CHAR(29), ZIPCODE CHAR(11), COUNTRY CHAR(61), PHNUMBR1 CHAR(21), FAXNUMBR CHAR(21), INACTIVE SMALLINT, DEX_ROW_TS DATETIME, DEX_ROW_ID INT IDENTITY PRIMARY KEY);
INSERT INTO PM00300 (VENDORID, ADRSCODE, ADDRESS1, ADDRESS2, ADDRESS3, CITY, STATE, ZIPCODE, COUNTRY, PHNUMBR1, FAXNUMBR, INACTIVE, DEX_ROW_TS) VALUES
  ('ACETRAVE0001   ', 'PRIMARY        ', '123 Riverside Drive', 'Suite 200', '', 'Chicago', 'IL', '60601      ', 'USA', '31255501010000       ', '31255501020000       ', 0, GETUTCDATE() - 30),
  ('ACETRAVE0001   ', 'REMIT TO       ', 'PO Box 4471', '', '', 'Chicago', 'IL', '60690      ', 'USA', '                     ', '                     ', 0, GETUTCDATE() - 30),
  ('ACETRAVE0001   ', 'OLD OFFICE     ', '9 Closed Street', '', '', 'Evanston', 'IL', '60201      ', 'USA', '                     ', '                     ', 1, GETUTCDATE() - 30),
  ('ADVANCED0001   ', 'PRIMARY        ', '4 Commerce Way', '', '', 'Aurora', 'IL', '60504      ', 'USA', '63055501110000       ', '                     ', 0, GETUTCDATE() - 30),
  ('ASSOCIAT0001   ', 'PRIMARY        ', '77 Main Street', '', '', 'Joliet', 'IL', '60431      ', 'USA', '                     ', '                     ', 0, GETUTCDATE() - 30),
  ('TEMPWORK0001   ', 'PRIMARY        ', '1 Staffing Plaza', '', '', 'Peoria', 'IL', '61602      ', 'USA', '                     ', '                     ', 0, GETUTCDATE() - 30),
  ('EMPLOYEE0001   ', 'PRIMARY        ', '18 Elm Court', '', '', 'Naperville', 'IL', '60540      ', 'USA', '                     ', '                     ', 0, GETUTCDATE() - 30),
  ('NONAME0001     ', 'PRIMARY        ', '', '', '', '', '', '           ', '', '                     ', '                     ', 0, GETUTCDATE() - 30),
  ('OREILLY0001    ', 'PRIMARY        ', '500 Dock Road', 'Building 3', 'Gate B', 'Houston', 'TX', '77002      ', 'USA', '71355501230000       ', '                     ', 0, GETUTCDATE() - 30);
CREATE TABLE SY01200 (Master_Type CHAR(3), Master_ID CHAR(31), ADRSCODE CHAR(15), INET1 CHAR(201), DEX_ROW_ID INT IDENTITY PRIMARY KEY);
INSERT INTO SY01200 (Master_Type, Master_ID, ADRSCODE, INET1) VALUES
  ('VEN', 'ACETRAVE0001                   ', 'PRIMARY        ', 'billing@atravel.example'),
  ('CUS', 'ADVANCED0001                   ', 'PRIMARY        ', 'customer@advanced.example'),
  ('VEN', 'OREILLY0001                    ', 'PRIMARY        ', 'ap@oreilly.example');
CREATE TABLE PM00203 (VENDORID CHAR(15), DISTTYPE SMALLINT, ACTINDX INT, DEX_ROW_ID INT IDENTITY PRIMARY KEY);
INSERT INTO PM00203 (VENDORID, DISTTYPE, ACTINDX) VALUES
  ('ADVANCED0001   ', 6, 8),
  ('ADVANCED0001   ', 6, 4),
  ('ADVANCED0001   ', 2, 5);
