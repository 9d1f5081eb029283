-- Stand-in tables that only the stand-ins of the maker's libraries read (stubs/LdLibraries).
CREATE TABLE IF NOT EXISTS setupparameters (firmnumber VARCHAR2(10), fromdate DATE, todate DATE);
CREATE TABLE IF NOT EXISTS exchangeparameter (exchangecode VARCHAR2(10), operation VARCHAR2(20), client VARCHAR2(20), context VARCHAR2(40),
  dpid VARCHAR2(20), cmbpid VARCHAR2(20), filefield3 VARCHAR2(20), entrydate VARCHAR2(20));
CREATE TABLE IF NOT EXISTS benmaster (bendpcode VARCHAR2(16), bendpid VARCHAR2(16), bendpname VARCHAR2(60));
CREATE TABLE IF NOT EXISTS companylist (exchangecode VARCHAR2(10), booktypecode VARCHAR2(10), data_split VARCHAR2(20), accountcode VARCHAR2(10),
  shortname VARCHAR2(40), isin VARCHAR2(12), cmid VARCHAR2(10), coacode VARCHAR2(20));
CREATE TABLE IF NOT EXISTS isinmaster (td_isin VARCHAR2(12), data_split VARCHAR2(20), clientcode VARCHAR2(12), foliono VARCHAR2(20), scripcode NUMBER);
CREATE TABLE IF NOT EXISTS userimportfiles (transactiondate DATE, module VARCHAR2(10), filename VARCHAR2(100), exchangecode VARCHAR2(10),
  booktypecode VARCHAR2(10), settlement NUMBER, filesize NUMBER, lastwrite DATE);
CREATE TABLE IF NOT EXISTS shortagedetails (exchange_code VARCHAR2(10), book_type VARCHAR2(10), sett_number NUMBER, branch_code VARCHAR2(10),
  cl_accno VARCHAR2(20), isin_code VARCHAR2(12), client_group NUMBER, deliveryno NUMBER, cl_netqty_installment NUMBER,
  balance_quantity NUMBER, status VARCHAR2(1));
CREATE TABLE IF NOT EXISTS client_accounts (branch_code VARCHAR2(10), cl_accno VARCHAR2(20), mobileno VARCHAR2(15), exchange_code VARCHAR2(10),
  book_type VARCHAR2(10), sett_number NUMBER);
CREATE TABLE IF NOT EXISTS dclient_accounts LIKE client_accounts;
