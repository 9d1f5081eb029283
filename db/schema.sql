-- Tables, views and procedures that the library's SQL names, in Oracle syntax for MariaDB's Oracle mode.
-- Loaded after stubs/oracle_builtins.sql into the default database; @firm is the firm number of the setting DEMAT_FIRM.

CREATE TABLE IF NOT EXISTS sett_mst (ctrl_exc_cd VARCHAR2(10), ctrl_cbook_type VARCHAR2(10), sett_no NUMBER(10), sett_status CHAR(1),
  start_date DATE, end_date DATE, ctrl_sett_cd NUMBER(5), mkt_type VARCHAR2(10), start_dt DATE, end_dt DATE);

-- The firm's NSDL pay-in staging table, in the schema {firm}werks_nsdl.
EXECUTE IMMEDIATE CONCAT('CREATE DATABASE IF NOT EXISTS ', @firm, 'werks_nsdl');
EXECUTE IMMEDIATE CONCAT('CREATE TABLE IF NOT EXISTS ', @firm, 'werks_nsdl.payin_upload (BO_ID VARCHAR2(16), ISIN VARCHAR2(12), QUANTITY NUMBER,
  SETTLEMENT_NO NUMBER, SETTLEMENT_NO1 NUMBER, TRANSACTION_DATE DATE, DP_TYPE VARCHAR2(10), DP_ID VARCHAR2(16), POOL_ID VARCHAR2(16),
  INSTRUCTION_ISINRATE NUMBER, INSTRUCTION_ISIN_RATE1 NUMBER, TRADE_ID VARCHAR2(20), ORDER_NO VARCHAR2(20), INSTRUCTIONTYPE NUMBER,
  RELATIONSHIP NUMBER, EXCHANGE_COUNT_ID VARCHAR2(20), ACTION_TYPE VARCHAR2(5), ACTIVE_STATUS NUMBER, DIRECTION CHAR(1), CREATED_BY NUMBER,
  CREATED_DT DATE, UPLOAD_DT_TM DATE, EXPECTED_PAYOUT_DATE DATE, CURSEGMENT_TYPE VARCHAR2(20), CLTREFNO VARCHAR2(20),
  DEPOSITORY_PARTICIPANTCODE NUMBER, BLOCK_RECORD NUMBER)');

-- Pool rows that CopyFiletoServer deletes for the firm before a load (its caller names the table, aliased booking).
CREATE TABLE IF NOT EXISTS booking (firmnumber VARCHAR2(10));

-- The stock input that bentostkinput_pkg.upload_stk loads: one row for each line of an uploaded file, its fields in order.
CREATE TABLE IF NOT EXISTS bentostkinput (firmnumber VARCHAR2(10), financialyear VARCHAR2(9), filename VARCHAR2(100),
  exchangecode VARCHAR2(100), booktypecode VARCHAR2(100), trefnumber VARCHAR2(100), slipno VARCHAR2(100), tdate VARCHAR2(100),
  bousrnam VARCHAR2(100), borcvday VARCHAR2(100), bordracc VARCHAR2(100), quantity VARCHAR2(100), accountno VARCHAR2(100),
  dpid VARCHAR2(100), dpaccountid VARCHAR2(100), isincode VARCHAR2(100), transdate VARCHAR2(100), dptype VARCHAR2(100),
  borefno VARCHAR2(100), borcvday2 VARCHAR2(100), productcode VARCHAR2(100), boseriesno VARCHAR2(100));

DELIMITER $$
-- Field tn_field of a text whose fields are separated by tc_separator: the uploaded-file loaders' parser.
CREATE OR REPLACE FUNCTION text_field(tc_text LONGTEXT, tn_field NUMBER, tc_separator VARCHAR2) RETURN LONGTEXT AS
BEGIN
  RETURN SUBSTRING_INDEX(SUBSTRING_INDEX(tc_text, tc_separator, tn_field), tc_separator, -1);
END;
$$
-- The text of file tc_filename in the server folder tc_folder, without carriage returns; an error when it cannot be read.
CREATE OR REPLACE FUNCTION server_file(tc_folder VARCHAR2, tc_filename VARCHAR2) RETURN LONGTEXT AS
  lc_text LONGTEXT := REPLACE(LOAD_FILE(CONCAT(TRIM(tc_folder), '/', TRIM(tc_filename))), CHR(13), '');
BEGIN
  IF lc_text IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'the uploaded file cannot be read';
  END IF;
  RETURN lc_text;
END;
$$
CREATE OR REPLACE PACKAGE bentostkinput_pkg AS
  PROCEDURE upload_stk(pc_firm VARCHAR2, pc_financialyear VARCHAR2, pc_filename VARCHAR2, pc_servername VARCHAR2);
END;
$$
CREATE OR REPLACE PACKAGE BODY bentostkinput_pkg AS
  -- Loads the file pc_filename from the server folder pc_servername into bentostkinput, its fields separated by | (or,
  -- in a line that has none, by commas).
  PROCEDURE upload_stk(pc_firm VARCHAR2, pc_financialyear VARCHAR2, pc_filename VARCHAR2, pc_servername VARCHAR2) AS
    lc_text LONGTEXT := server_file(pc_servername, pc_filename);
    lc_line VARCHAR2(4000);
    lc_sep VARCHAR2(1);
  BEGIN
    FOR ln_line IN 1 .. LENGTH(lc_text) - NVL(LENGTH(REPLACE(lc_text, CHR(10), '')), 0) + 1 LOOP
      lc_line := text_field(lc_text, ln_line, CHR(10));
      lc_sep := CASE WHEN INSTR(lc_line, '|') > 0 THEN '|' ELSE ',' END;
      IF LENGTH(lc_line) > 0 THEN
        INSERT INTO bentostkinput VALUES (TRIM(pc_firm), TRIM(pc_financialyear), TRIM(pc_filename),
          text_field(lc_line, 1, lc_sep), text_field(lc_line, 2, lc_sep), text_field(lc_line, 3, lc_sep), text_field(lc_line, 4, lc_sep),
          text_field(lc_line, 5, lc_sep), text_field(lc_line, 6, lc_sep), text_field(lc_line, 7, lc_sep), text_field(lc_line, 8, lc_sep),
          text_field(lc_line, 9, lc_sep), text_field(lc_line, 10, lc_sep), text_field(lc_line, 11, lc_sep), text_field(lc_line, 12, lc_sep),
          text_field(lc_line, 13, lc_sep), text_field(lc_line, 14, lc_sep), text_field(lc_line, 15, lc_sep), text_field(lc_line, 16, lc_sep),
          text_field(lc_line, 17, lc_sep), text_field(lc_line, 18, lc_sep), text_field(lc_line, 19, lc_sep));
      END IF;
    END LOOP;
  END;
END;
$$
DELIMITER ;

-- DP master: the pay-out file counts a client's DP accounts and takes their DP transaction number.
CREATE TABLE IF NOT EXISTS dpmaster (dpcode VARCHAR2(16), cltdpno VARCHAR2(16), pdptrxno NUMBER);

-- Entities, their exchange registrations and holdings (the auction conversion's allocation).
CREATE DATABASE IF NOT EXISTS axsmain;
CREATE TABLE IF NOT EXISTS axsmain.vw_entity (entity_id NUMBER, firm_number VARCHAR2(10), entityname VARCHAR2(100), active CHAR(1),
  panno VARCHAR2(10), branch_code VARCHAR2(10), sub_broker VARCHAR2(10), address1 VARCHAR2(100), address2 VARCHAR2(100), address3 VARCHAR2(100),
  city VARCHAR2(50), state VARCHAR2(50), mobile1 VARCHAR2(15), ucc VARCHAR2(20), email VARCHAR2(100));
CREATE TABLE IF NOT EXISTS axsmain.tbl_axsm_entity_exchange (entity_id NUMBER, stock_no NUMBER, client_code VARCHAR2(20), participant VARCHAR2(20));
CREATE TABLE IF NOT EXISTS axsmain.tbl_axsm_exchange_details (stock_no NUMBER, exchange_code VARCHAR2(10), booktype_code VARCHAR2(10),
  settlement_series NUMBER, security_code VARCHAR2(20), quantity NUMBER, valuearising NUMBER);
CREATE TABLE IF NOT EXISTS axsmain.tbl_axsm_exchange_trade_upload_file (exchange_trade_upload_id NUMBER, alternate_scrip_code VARCHAR2(20),
  settlement_series VARCHAR2(10), book_code VARCHAR2(10), exchange_code VARCHAR2(10), alt_corr_flag VARCHAR2(1));
CREATE TABLE IF NOT EXISTS axsmain.tbl_axsm_exchange_trade_upload (exchange_trade_upload_id NUMBER, client_type VARCHAR2(10),
  cm_demat_code VARCHAR2(20), cm_pos_code VARCHAR2(20), party_pos_no_account_2 VARCHAR2(20), party_pos_no_account_3 VARCHAR2(20),
  party_pos_no_account_4 VARCHAR2(20), trading_member_cd VARCHAR2(20), cm_pos_code_name VARCHAR2(100), instrument_type VARCHAR2(10),
  indian_std_secu_identifier VARCHAR2(12), company_name VARCHAR2(100), certificate_number VARCHAR2(20), distinctive_nos_from NUMBER,
  distinctive_nos_to NUMBER, sauda_number VARCHAR2(20), sauda_date DATE, security_name VARCHAR2(100), security_code VARCHAR2(20), quantity NUMBER,
  cm_dep_id VARCHAR2(20), cm_client_dp_id VARCHAR2(20), cm_client_dp_name VARCHAR2(100), reason_code VARCHAR2(10), reason_given VARCHAR2(100),
  investor_type VARCHAR2(10), alt_full_name VARCHAR2(100));

-- Client master of the common DP schema and the share holdings of each depository (<depository>_shares).
CREATE DATABASE IF NOT EXISTS commondp;
CREATE TABLE IF NOT EXISTS commondp.clientmaster (companycode VARCHAR2(10), productcode NUMBER, exchangecode VARCHAR2(10),
  exchangetype VARCHAR2(10), clientcode VARCHAR2(20), isin_code VARCHAR2(12), depository VARCHAR2(10));
CREATE TABLE IF NOT EXISTS nsdl_shares (companycode VARCHAR2(10), internalcode VARCHAR2(20), transactiondate DATE, docseq NUMBER,
  dpid_nsdlactid VARCHAR2(16), clientid_nsdlactid VARCHAR2(16), quantity NUMBER, certno VARCHAR2(20), clientname VARCHAR2(100),
  clientname1 VARCHAR2(100), clientname2 VARCHAR2(100));
CREATE TABLE IF NOT EXISTS cdsl_shares LIKE nsdl_shares;

-- Trading accounts and client master, with the share brokers (right, right1) and branches their names come from.
CREATE TABLE IF NOT EXISTS sysaccounts (firmnumber VARCHAR2(10), accountnumber VARCHAR2(20), subbranchcode VARCHAR2(10), bhtotamt1 NUMBER,
  bhtotamt2 NUMBER, bhsmicurbookvalue NUMBER, deviationtotamt1 NUMBER, deviationtotamt2 NUMBER, deviationtotamt3 NUMBER, deviationtotamt4 NUMBER,
  prvyearcumcnfqty NUMBER, cumcnfqty NUMBER, curyearcumcnfqty NUMBER, prvyearcumpldgqty NUMBER, curyearcumpldgqty NUMBER, curqtr1pldgqty NUMBER,
  curqtr2pldgqty NUMBER, curqtr3pldgqty NUMBER, curqtr4pldgqty NUMBER, dealercode VARCHAR2(10), curdealercode VARCHAR2(10),
  teamleadercode VARCHAR2(10), introducercode VARCHAR2(10), relationshipmanager VARCHAR2(10), family1 VARCHAR2(20), family2 VARCHAR2(20),
  exchangecode VARCHAR2(10), nsecmcode VARCHAR2(10), settdate DATE, accounttype2 VARCHAR2(10), deacflag VARCHAR2(1), dpid VARCHAR2(16),
  accountname VARCHAR2(100), h_name VARCHAR2(100), email1 VARCHAR2(100), email2 VARCHAR2(100), mobile VARCHAR2(15), address1 VARCHAR2(100),
  address2 VARCHAR2(100), address3 VARCHAR2(100), pincode VARCHAR2(10), statecode VARCHAR2(10), city VARCHAR2(50), deviationflag VARCHAR2(1),
  accountstatus1 VARCHAR2(10), accountstatus2 VARCHAR2(10), trdate DATE, trfrom VARCHAR2(20), trnumber VARCHAR2(20), trtype VARCHAR2(10));
CREATE TABLE IF NOT EXISTS client_master (firmnumber VARCHAR2(10), custcode VARCHAR2(20), clientname VARCHAR2(100), t_isactive VARCHAR2(1),
  f_isactive VARCHAR2(1), drnumber VARCHAR2(20), mobile VARCHAR2(15), email VARCHAR2(100), dob DATE, pangirnumber VARCHAR2(10),
  dematacnumber VARCHAR2(16), sharebrokercode VARCHAR2(10), cursharebrokercode VARCHAR2(10), fthname VARCHAR2(100), mthname VARCHAR2(100),
  clienttype VARCHAR2(10), settdealercode VARCHAR2(10), delegatecode VARCHAR2(10), bloodgrp VARCHAR2(5), nomineeregno VARCHAR2(20),
  gstatecode VARCHAR2(10), gcity VARCHAR2(50), gpincode VARCHAR2(10), teamleadercode VARCHAR2(10), introducercode VARCHAR2(10),
  blindflag VARCHAR2(1), branchcode VARCHAR2(10), dealercode VARCHAR2(10));
CREATE TABLE IF NOT EXISTS client_brok_details (firmnumber VARCHAR2(10), party_code VARCHAR2(20));
CREATE TABLE IF NOT EXISTS "right" (sharebrokercode VARCHAR2(10), sharebrokername VARCHAR2(100));
CREATE TABLE IF NOT EXISTS right1 (sharebrokercode VARCHAR2(10), sharebrokername VARCHAR2(100));
CREATE TABLE IF NOT EXISTS branchdetail (firmnumber VARCHAR2(10), userid VARCHAR2(20), branchcode VARCHAR2(10), cmd_def VARCHAR2(10));
CREATE DATABASE IF NOT EXISTS mis;
CREATE TABLE IF NOT EXISTS mis.branchdetail (branchcode VARCHAR2(10), branchname VARCHAR2(100));

-- The settlement tables of the direct pay-out (their names are the caller's filter arguments) and what they join.
CREATE TABLE IF NOT EXISTS cashsettlement (firmnumber VARCHAR2(10), ms_firmnumber VARCHAR2(10), ms_sauda_date DATE, ms_settno NUMBER,
  ms_settcatg VARCHAR2(5), ms_cltcode VARCHAR2(20), ms_qty NUMBER, ms_erg_stt_tax_amt NUMBER, ms_slipno VARCHAR2(20),
  ms_scripcode VARCHAR2(20), ms_rrno NUMBER, ts_hld_flgon VARCHAR2(1), sauda_date DATE);
CREATE TABLE IF NOT EXISTS dematsettlement (firmnumber VARCHAR2(10), tt_fromno VARCHAR2(10), tt_toterminal VARCHAR2(20), tt_reasoncode VARCHAR2(20));
CREATE TABLE IF NOT EXISTS payinpayoutsettlement (firmnumber VARCHAR2(10), ben_code VARCHAR2(10), matching_num VARCHAR2(20),
  mfqs_accp_bpid VARCHAR2(20), mfqs_accp_btype VARCHAR2(10));
CREATE TABLE IF NOT EXISTS excashsettlement (rr_settno NUMBER, rr_settype VARCHAR2(5));
CREATE TABLE IF NOT EXISTS nodeliverysettlement (firmnumber VARCHAR2(10), settnumber NUMBER, clientcode VARCHAR2(20), scripcode VARCHAR2(20),
  exemkind VARCHAR2(20));
CREATE TABLE IF NOT EXISTS dpaccounts (dp_accid NUMBER, dp_del VARCHAR2(1), dpam_dpm_id NUMBER, dpm_dpid VARCHAR2(16), dpm_deptid VARCHAR2(10),
  dpm_dpam_id NUMBER, dpam_sba_no VARCHAR2(20), dpam_sba_name VARCHAR2(100), dpass_pan VARCHAR2(10), dpass_fname VARCHAR2(100),
  dpass_hofc VARCHAR2(10), dpass_datereg DATE, dpass_praddr1 VARCHAR2(100), dpass_praddr2 VARCHAR2(100), dpass_praddr3 VARCHAR2(100),
  dpass_sname1 VARCHAR2(100), dpass_fname1 VARCHAR2(100), dpass_sdatereg DATE, dpass_span VARCHAR2(10), dpass_spandetails VARCHAR2(10));
CREATE TABLE IF NOT EXISTS scripmaster (scd_rrno NUMBER, stk_code VARCHAR2(12));
CREATE TABLE IF NOT EXISTS dematacc (accountid VARCHAR2(20));

-- The users' import-file statuses, which cmsp_getuserimportfilesstatus records for an operation.
CREATE TABLE IF NOT EXISTS userimportfilesstatus (firmnumber VARCHAR2(10), financialyear VARCHAR2(9), filename VARCHAR2(100),
  filedirectory VARCHAR2(100), userid NUMBER, operationtype NUMBER, exchangecode VARCHAR2(4), settlementno NUMBER, settlementtype NUMBER,
  booktype VARCHAR2(2), filestamp VARCHAR2(100), recorded DATE);
DELIMITER $$
CREATE OR REPLACE PROCEDURE cmsp_getuserimportfilesstatus(tncmnfirmnumber VARCHAR2, tncmnyear VARCHAR2, tcFilename VARCHAR2,
  tcFileDirectory VARCHAR2, tnUserid NUMBER, tnOprtype NUMBER, tcexchange VARCHAR2, tnsettlementno NUMBER, tnSettype NUMBER,
  tcbooktype VARCHAR2, tcRetVal VARCHAR2) AS
BEGIN
  INSERT INTO userimportfilesstatus VALUES (tncmnfirmnumber, tncmnyear, tcFilename, tcFileDirectory, tnUserid, tnOprtype, tcexchange,
    tnsettlementno, tnSettype, tcbooktype, tcRetVal, SYSDATE);
END;
$$
DELIMITER ;

-- Depository transfers: the RCBDL conversion takes its working tables' layout from it.
CREATE TABLE IF NOT EXISTS depository_transfer_d1 (dp_hold VARCHAR2(10), dp_acc VARCHAR2(10), td_refno VARCHAR2(20), hold_qty NUMBER,
  net_qty NUMBER, td_effdate DATE, request_dt DATE, tran_type NUMBER, td_bdptimestamp DATE, td_cdate DATE, td_by VARCHAR2(20),
  td_demataccount VARCHAR2(16), td_isin VARCHAR2(12), td_qty NUMBER);

-- Custodian holdings (scrip details as XML text) and the holder validation tables of the PRN conversion.
CREATE TABLE IF NOT EXISTS custodianholdingheader (firmnumber VARCHAR2(10), transactionnumber NUMBER, transactionsubnumber NUMBER,
  accountnumber VARCHAR2(20), accountnumbersuffix VARCHAR2(10), status VARCHAR2(10));
CREATE TABLE IF NOT EXISTS custodianholdingdetail (firmnumber VARCHAR2(10), transactionnumber NUMBER, transactionsubnumber NUMBER, scrip_details CLOB);
CREATE TABLE IF NOT EXISTS vallidation_holder (firmnumber VARCHAR2(10), clientid VARCHAR2(20), message VARCHAR2(200), clientname VARCHAR2(100),
  remarks VARCHAR2(200), holdercity VARCHAR2(50), holderstate VARCHAR2(50), holdercountry VARCHAR2(50), holderpincode VARCHAR2(10));
CREATE TABLE IF NOT EXISTS custodianstandinginstructions (firmnumber VARCHAR2(10), clientnumber VARCHAR2(20), thirdpartyreferencenumber VARCHAR2(20));
CREATE TABLE IF NOT EXISTS custodianholderheader (firmnumber VARCHAR2(10), custodianrefnumber VARCHAR2(20), holdertype VARCHAR2(10),
  mobileno VARCHAR2(15), emailid VARCHAR2(100), clienttype VARCHAR2(10), clientpoa VARCHAR2(10), nriflag VARCHAR2(1), bankname VARCHAR2(100),
  bankcode VARCHAR2(20), branchcode VARCHAR2(20));
CREATE TABLE IF NOT EXISTS custodiancontrolvalues (controltype NUMBER, controlcode VARCHAR2(10), valuetext VARCHAR2(100));
CREATE TABLE IF NOT EXISTS valuefile (firmnumber VARCHAR2(10), controlcode NUMBER, value VARCHAR2(10), valuetext VARCHAR2(100));
CREATE TABLE IF NOT EXISTS suspd_fngrprnt_lnk (firmnumber VARCHAR2(10), controlaccounttype VARCHAR2(2), fingerprintnumber VARCHAR2(20),
  registernumber VARCHAR2(20), physicfolioprefix VARCHAR2(10), physicfolionumber VARCHAR2(20), physicfoliosuffix VARCHAR2(10),
  scrip_cd VARCHAR2(20), booktype VARCHAR2(10), settmnt_id VARCHAR2(20), prtfs_no VARCHAR2(20), qty_status VARCHAR2(10), qty NUMBER,
  holderaddressline1 VARCHAR2(100), holderaddressline2 VARCHAR2(100), holderaddressline3 VARCHAR2(100));

-- Client-instrument obligations that the odd-lot conversion merges its converted lines into.
CREATE TABLE IF NOT EXISTS ppersonalfundobl (ccdclientid VARCHAR2(20), instrumentcode VARCHAR2(20), ob NUMBER, bh NUMBER, bs NUMBER, sh NUMBER,
  ss NUMBER, tri NUMBER, interoprt NUMBER, decr NUMBER, rc NUMBER, lp NUMBER, ptri NUMBER, pinterop NUMBER, pdesmat NUMBER, psettlem NUMBER,
  pteffer NUMBER, premat NUMBER, precdeliv NUMBER, cb NUMBER, tot_cash NUMBER, realized_profi NUMBER, intraday_margi NUMBER,
  spread_profit_ NUMBER, vesterday_acc_x NUMBER, to_day_acc_x NUMBER, transaction_x NUMBER, cashspread_profit NUMBER, spotprice NUMBER,
  openingspamt NUMBER, buyqty NUMBER, buyamount NUMBER, saleqty NUMBER, saleamount NUMBER, transferinqty NUMBER, interoprtinamt NUMBER,
  dematremat NUMBER, settlementobl NUMBER, adjqty NUMBER, currentdaytransfers NUMBER, openingbalance NUMBER, recdelamount NUMBER,
  tot_cashobl NUMBER, cashspreadmtm NUMBER, penaltyamount NUMBER, bdpcloseoutamount NUMBER, bdpcloseoutqty NUMBER, marginpayable NUMBER,
  gstamount NUMBER, participantcode VARCHAR2(20), company VARCHAR2(40), companycode VARCHAR2(10));

-- Square-off: the clients' demat holdings of a settlement, the company short names and the settlement calendar.
CREATE DATABASE IF NOT EXISTS msajag;
CREATE TABLE IF NOT EXISTS msajag.addongendemat (processid NUMBER, firmnumber VARCHAR2(10), exchangecode VARCHAR2(10), booktypecode VARCHAR2(10),
  settlementno NUMBER, hfcode VARCHAR2(10), acno VARCHAR2(20), isin VARCHAR2(12), coacode VARCHAR2(10), batchno VARCHAR2(10), qty NUMBER);
CREATE TABLE IF NOT EXISTS msajag.settlement (settlementstartdate DATE, settlementenddate DATE);
CREATE TABLE IF NOT EXISTS camast (isin VARCHAR2(12), shortname VARCHAR2(40));

-- DP slaves and their batch fields, counters and securities of the demat notional export.
CREATE TABLE IF NOT EXISTS trn_dpslaves (dpid VARCHAR2(16), entityclass VARCHAR2(10), operationtype NUMBER, accounttype VARCHAR2(10),
  clientid VARCHAR2(16), ccscheme VARCHAR2(10), cmbpid VARCHAR2(16), acscheme VARCHAR2(10), exchangecode VARCHAR2(10), executiondate DATE,
  entrydate DATE, category VARCHAR2(10));
CREATE TABLE IF NOT EXISTS trn_dpbatches (dpid VARCHAR2(16), clientid VARCHAR2(16), filefield1 VARCHAR2(20), filefield2 VARCHAR2(20),
  filefield3 VARCHAR2(20));
CREATE TABLE IF NOT EXISTS mst_counters (countertype NUMBER, lastupdno NUMBER);
CREATE TABLE IF NOT EXISTS mst_security (exchangecode VARCHAR2(10), isinshortname VARCHAR2(20));

-- Demat slips: the staged slips of an upload, the transaction uploads already made, and their loaders and handler.
CREATE TABLE IF NOT EXISTS slipsthandler_hsh (uploadslip VARCHAR2(20), exchanger VARCHAR2(10), booktype VARCHAR2(10), slip_no VARCHAR2(20),
  nooflots VARCHAR2(20), trade_dt DATE, isin VARCHAR2(12), scrip_cd VARCHAR2(20), upload_date DATE, dp_id VARCHAR2(16), dptype VARCHAR2(10),
  settno_nse NUMBER, sett_no NUMBER, auto_migration_flg VARCHAR2(1), transtype VARCHAR2(10), payindate DATE, delbuy VARCHAR2(1),
  payinflg VARCHAR2(1), clienttype VARCHAR2(10), ibtclient_code VARCHAR2(20), cp_beneficiaries_code VARCHAR2(20), cp_request_code VARCHAR2(20),
  filler VARCHAR2(20), seqno NUMBER, party_code VARCHAR2(20), benficiaryaccno VARCHAR2(20), client_code1 VARCHAR2(20), client_code2 VARCHAR2(20),
  define_information VARCHAR2(50), define_information1 VARCHAR2(50), define_information2 VARCHAR2(50), exception_memcode VARCHAR2(1),
  slipflag VARCHAR2(1), downloadflag VARCHAR2(1), batchno NUMBER);
CREATE TABLE IF NOT EXISTS demsttransactionupload (id VARCHAR2(20), downloadflag VARCHAR2(1), firm_cd VARCHAR2(10), financial_yr VARCHAR2(9),
  pay_in_dt DATE, slip_id VARCHAR2(20));
DELIMITER $$
-- Stages each line of an uploaded slip file (uploadslip,slip_no,isin,scrip_cd,nooflots,trade_dt as YYYY-MM-DD,dp_id,dptype,
-- party_code,benficiaryaccno) for the exchange and book type, as uploaded now.
CREATE OR REPLACE PROCEDURE slipsthandler_load(pc_exc_cd VARCHAR2, pc_cbook_type VARCHAR2, pc_filename VARCHAR2, pc_filepath VARCHAR2) AS
  lc_text LONGTEXT := server_file(pc_filepath, pc_filename);
  lc_line VARCHAR2(4000);
BEGIN
  FOR ln_line IN 1 .. LENGTH(lc_text) - NVL(LENGTH(REPLACE(lc_text, CHR(10), '')), 0) + 1 LOOP
    lc_line := text_field(lc_text, ln_line, CHR(10));
    IF LENGTH(lc_line) > 0 THEN
      INSERT INTO slipsthandler_hsh (uploadslip, slip_no, isin, scrip_cd, nooflots, trade_dt, dp_id, dptype, party_code, benficiaryaccno,
        exchanger, booktype, upload_date)
      VALUES (text_field(lc_line, 1, ','), text_field(lc_line, 2, ','), text_field(lc_line, 3, ','), text_field(lc_line, 4, ','),
        text_field(lc_line, 5, ','), text_field(lc_line, 6, ','), text_field(lc_line, 7, ','), text_field(lc_line, 8, ','),
        text_field(lc_line, 9, ','), text_field(lc_line, 10, ','), pc_exc_cd, pc_cbook_type, SYSDATE);
    END IF;
  END LOOP;
END;
$$
CREATE OR REPLACE PROCEDURE sp_demattransactionupload(pc_firm_cd VARCHAR2, pc_year_cd VARCHAR2, pc_exc_cd VARCHAR2, pc_cbook_type VARCHAR2,
  pc_filename VARCHAR2, pc_mainfilename VARCHAR2, pc_filepath VARCHAR2) AS
BEGIN
  slipsthandler_load(pc_exc_cd, pc_cbook_type, pc_filename, pc_filepath);
END;
$$
CREATE OR REPLACE PROCEDURE sp_dmatslipcfsexpimp(pc_firm_cd VARCHAR2, pc_year_cd VARCHAR2, pc_exc_cd VARCHAR2, pc_cbook_type VARCHAR2,
  pc_filename VARCHAR2, pc_mainfilename VARCHAR2, pc_filepath VARCHAR2) AS
BEGIN
  slipsthandler_load(pc_exc_cd, pc_cbook_type, pc_filename, pc_filepath);
END;
$$
CREATE OR REPLACE PROCEDURE sp_dmatslipcfsexpimp1(pc_firm_cd VARCHAR2, pc_year_cd VARCHAR2, pc_exc_cd VARCHAR2, pc_cbook_type VARCHAR2,
  pc_filename VARCHAR2, pc_mainfilename VARCHAR2, pc_filepath VARCHAR2) AS
BEGIN
  slipsthandler_load(pc_exc_cd, pc_cbook_type, pc_filename, pc_filepath);
END;
$$
CREATE OR REPLACE PROCEDURE sp_dmatslipkarvy(pc_firm_cd VARCHAR2, pc_year_cd VARCHAR2, pc_exc_cd VARCHAR2, pc_cbook_type VARCHAR2,
  pc_filename VARCHAR2, pc_mainfilename VARCHAR2, pc_filepath VARCHAR2) AS
BEGIN
  slipsthandler_load(pc_exc_cd, pc_cbook_type, pc_filename, pc_filepath);
END;
$$
-- Hands the newly staged slips on to slip generation: flagged for slips, not downloaded, no exception.
CREATE OR REPLACE PROCEDURE sp_dematstthandler_hsh AS
BEGIN
  UPDATE slipsthandler_hsh SET slipflag = '1', downloadflag = 'N', exception_memcode = 'N' WHERE slipflag IS NULL;
END;
$$
DELIMITER ;
