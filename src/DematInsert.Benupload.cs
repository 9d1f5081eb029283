using System;
using System.Data;

namespace DematInsertion {
    public partial class DematInsert : BLL.BllDisposable {
        public DematInsert() {
        }

        /// <summary>
        /// Imports an uploaded demat file through a stored procedure chosen by tcSource, runs
        /// SP_DEMATSTTHANDLER_HSH, then returns the pending slips for the open settlement. Every
        /// failure returns null and leaves the reason in loLdcommon.gcErrormessage. Any path
        /// through the try disposes the connection and sets gcConn to null, so the caller must
        /// supply a new open connection before the next call.
        /// </summary>
        public System.Data.DataTable Benupload(int tnDatasessionid, string tcExchangecode, string tcBooktypecode,
            string tcSource, Ldcommon.ldclasslibrary loLdcommon, string tcDematdetails, int tnIncludemargin,
            string tcFilename, string tcFileDirectory, LdAddon.ldclasslibrary loLdAddon, string tcMainfilename) {
            // Only a 32-bit process on a 64-bit OS is refused; a 32-bit OS passes. This return and
            // the one below sit outside the try, so the connection is at most closed, not
            // disposed, and gcConn keeps its reference.
            if (Environment.Is64BitOperatingSystem) {
                if (!Environment.Is64BitProcess) {
                    loLdcommon.gcErrormessage =
                        "This libary will work only when calling application is running in 64 bit ,please change compiling platform target to X64 in your calling application before executing it";
                    if (loLdcommon.gcConn.State == ConnectionState.Open) {
                        loLdcommon.gcConn.Close();
                    }

                    return null;
                }
            }

            // Nothing here opens the connection; the caller must pass it already open.
            if (loLdcommon.gcConn.State != ConnectionState.Open) {
                loLdcommon.gcErrormessage = "Connection is not open ,Please check";
                return null;
            }

            var loSql = string.Empty;
            try {
            // Both procedures and the slip query share this transaction. It is committed only once
            // the query finds rows, and every earlier return leaves it uncommitted.
            var loOraTransaction = loLdcommon.gcConn.BeginTransaction();
            var loManagedDataCommand = new Oracle.ManagedDataAccess.Client.OracleCommand();
            // These are exact, case-sensitive matches with no trimming. Any other value, including
            // null, runs SP_DMATSLIPKARVY.
            if (tcSource == "EXCELUPLOAD") {
                loManagedDataCommand.CommandText = "Sp_DematTransactionupload";
            } else if (tcSource == "CFSIMPORT") {
                loManagedDataCommand.CommandText = "SP_DMATSLIPCFSEXPIMP";
            } else if (tcSource == "CFSIMPORT1") {
                loManagedDataCommand.CommandText = "SP_DMATSLIPCFSEXPIMP1";
            } else {
                loManagedDataCommand.CommandText = "SP_DMATSLIPKARVY";
            }

            loManagedDataCommand.CommandType = CommandType.StoredProcedure;
            loManagedDataCommand.Connection = loLdcommon.gcConn;
            loManagedDataCommand.Transaction = loOraTransaction;
            // OracleCommand binds by position by default, so these parameters must stay in the
            // order the called procedure declares them.
            var loOraparaFirm = new Oracle.ManagedDataAccess.Client.OracleParameter(
                "pc_firm_cd",
                Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, 10);
            loManagedDataCommand.Parameters.Add(loOraparaFirm).Value = loLdcommon.gcFirmnumber;
            var loOraparaYear = new Oracle.ManagedDataAccess.Client.OracleParameter(
                "pc_year_cd",
                Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, 9);
            loManagedDataCommand.Parameters.Add(loOraparaYear).Value = loLdcommon.gcFinancialyear;
            var loOraparaExchange = new Oracle.ManagedDataAccess.Client.OracleParameter(
                "pc_exc_cd",
                Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, 100);
            loManagedDataCommand.Parameters.Add(loOraparaExchange).Value = tcExchangecode;
            var loOraparaBooktype = new Oracle.ManagedDataAccess.Client.OracleParameter(
                "pc_cbook_type", Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, 100);
            loManagedDataCommand.Parameters.Add(loOraparaBooktype).Value = tcBooktypecode;
            var loOraparaFilename = new Oracle.ManagedDataAccess.Client.OracleParameter(
                "pc_filename",
                Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, 100);
            loManagedDataCommand.Parameters.Add(loOraparaFilename).Value = tcFilename;
            var loOraparaMainfilename = new Oracle.ManagedDataAccess.Client.OracleParameter(
                "pc_mainfilename",
                Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, 100);
            loManagedDataCommand.Parameters.Add(loOraparaMainfilename).Value = tcMainfilename;
            var loOraparaFilepath = new Oracle.ManagedDataAccess.Client.OracleParameter(
                "PC_FILEPATH",
                Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2, 100);
            loManagedDataCommand.Parameters.Add(loOraparaFilepath).Value = tcFileDirectory;
            loManagedDataCommand.ExecuteNonQuery();
            loOraparaFirm?.Dispose();
            loOraparaYear?.Dispose();
            loOraparaExchange?.Dispose();
            loOraparaBooktype?.Dispose();
            loOraparaFilename?.Dispose();
            loOraparaMainfilename?.Dispose();
            // The same command and transaction are reused. Clearing the parameters and zeroing
            // ArrayBindCount makes this a call with no arguments and no array binding.
            loManagedDataCommand.CommandText = "SP_DEMATSTTHANDLER_HSH";
            loManagedDataCommand.Parameters.Clear();
            loManagedDataCommand.ArrayBindCount = 0;
            loManagedDataCommand.CommandType = CommandType.StoredProcedure;
            loManagedDataCommand.ExecuteNonQuery();
                // The same value is spliced into the slip query as CTRL_SETT_CD, so change both
                // together.
                var settlementid = 10;
                var ldtbl = new System.Data.DataTable();
                ldtbl = loLdAddon.getSettlementmaster(tnDatasessionid, settlementid, tcExchangecode, tcBooktypecode, 0,
                    DateTime.Now, loLdcommon);
                // getSettlementmaster reports its status through gcErrormessage, and anything not
                // starting with "OK" returns null with that message kept. A message shorter than
                // two characters makes Substring throw into the catch.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK") {
                    if (loLdcommon.gcConn.State == ConnectionState.Open) {
                        loLdcommon.gcConn.Close();
                    }

                    return null;
                }

                // An empty settlement master also returns null and leaves the transaction
                // uncommitted.
                if (ldtbl.Rows.Count == 0) {
                    loLdcommon.gcErrormessage = "Trade setelment is not been assigned";
                    if (loLdcommon.gcConn.State == ConnectionState.Open) {
                        loLdcommon.gcConn.Close();
                    }

                    ldtbl?.Dispose();
                    ldtbl = null;
                    return null;
                }

                // This is the default written into PAYINFLG when the column is null: "2" for
                // EXCELUPLOAD and "1" otherwise. It is trimmed here but not in the procedure
                // choice above, so " EXCELUPLOAD" runs SP_DMATSLIPKARVY yet still gets "2". A null
                // tcSource throws here.
                var lcpendingpayin = tcSource.Trim() == "EXCELUPLOAD" ? "2" : "1";
                loSql = string.Empty;
                // The query has three levels. The innermost reads unbatched, undownloaded slips.
                // The middle keeps MAX(ID) for otherwise identical rows. The outer attaches
                // SLIP_ID and keeps only slips whose settlement is open under CTRL_SETT_CD. ID is
                // TRIM(UPLOADSLIP), a string, so MAX compares text: of '9' and '10' it keeps '9'.
                loSql = loSql + "SELECT A.A,A.BOOKTYPE,A.SLIP_NO,A.QTY,A.SCRIP_CD,A.ISIN,A.TRADE_DT,A.UPLOAD_DT,A.DP_ID,A.DEPOSITORY,A.SETT_NO,C.MKT_TYPE,C.START_DT,C.END_DT,A.NOOFLOTS,A.AUTO_MIGRATION_FLG,A.MKTTYPE,A.PAYINDT,A.DELBUY,A.PAYINFLG,A.CLIENTTYPE,A.IBTCLIENT_CODE,A.CP_BENEFICIARIES_CODE,A.CP_REQUEST_CODE,A.FILLER,A.SEQNO,A.PARTY_CODE,A.BENFICIARYACCNO,A.CLIENT_CODE1,A.CLIENT_CODE2,B.SLIP_ID,A.EXCEPTION_MEMCODE FROM (";
                loSql = loSql + "SELECT MAX(A.ID) ID,A.A,A.BOOKTYPE,A.SLIP_NO,A.QTY,A.SCRIP_CD,A.ISIN,A.TRADE_DT,A.UPLOAD_DT,A.DP_ID,A.DEPOSITORY,A.SETT_NO,A.NOOFLOTS,A.AUTO_MIGRATION_FLG,A.MKTTYPE,A.PAYINDT,A.DELBUY,A.PAYINFLG,A.CLIENTTYPE,A.IBTCLIENT_CODE,A.CP_BENEFICIARIES_CODE,A.CP_REQUEST_CODE,A.FILLER,A.SEQNO,A.PARTY_CODE,A.BENFICIARYACCNO,A.CLIENT_CODE1,A.CLIENT_CODE2,A.EXCEPTION_MEMCODE FROM (";
                loSql = loSql +
                        "SELECT DISTINCT TRIM(UPLOADSLIP) ID,trim(EXCHANGER) a,TRIM(BOOKTYPE)  AS BOOKTYPE,slip_No,NVL(To_Number(TRIM(NOOFLOTS)),0) Qty, TRADE_DT,ISIN,SCRIP_CD,upload_date upload_dt, DP_ID,TRIM(DPTYPE) depository, ";
                // With no upload date, the stored settlement is used. Otherwise, a trade dated
                // inside the open settlement covering today takes that settlement's number; a null
                // trade date counts as today. With no such settlement, the subqueries yield null
                // and the stored number is used. With two, the scalar subqueries raise an error
                // that ends in the catch.
                loSql += " (case when upload_date is null then nvl(settno_NSE,sett_no) else case when NVL(TRADE_DT,sysdate) between (select start_date from sett_mst where ctrl_exc_cd=:pc_exc_cd and ctrl_cbook_type=:pc_cbook_type and sett_status='N' AND trunc(sysdate) between trunc(start_date) and trunc(end_date)) and (select end_date from sett_mst where ctrl_exc_cd=:pc_exc_cd and ctrl_cbook_type=:pc_cbook_type and sett_status='N' AND trunc(sysdate) between trunc(start_date) and trunc(end_date))";
                loSql = loSql +
                        " then (select sett_no from sett_mst where ctrl_exc_cd=:pc_exc_cd and ctrl_cbook_type=:pc_cbook_type and sett_status='N' AND trunc(sysdate) between trunc(start_date) and trunc(end_date)) else  nvl(settno_NSE,sett_no) end end) AS SETT_NO ";
                // A blank or all-space NOOFLOTS trims to null and becomes 0. Any other non-numeric
                // text makes TO_NUMBER fail the whole query.
                loSql += " ,NVL(To_NumBER(TRIM(NOOFLOTS)),0) AS NOOFLOTS,AUTO_MIGRATION_FLG,TRIM(TRANSTYPE) AS MKTTYPE,TO_CHAR(PAYINDATE,'YYYY-MM-DD') AS PAYINDT, ";
                loSql += " NVL(DELBUY,'N') AS DELBUY,NVL(PAYINFLG,'" + lcpendingpayin +
                         "') AS PAYINFLG,TRIM(CLIENTTYPE) AS CLIENTTYPE,IBTCLIENT_CODE,CP_BENEFICIARIES_CODE,CP_REQUEST_CODE, ";
                loSql += " FILLER,SEQNO,PARTY_CODE,BENFICIARYACCNO,CLIENT_CODE1,CLIENT_CODE2,DEFINE_INFORMATION,DEFINE_INFORMATION1, ";
                loSql += " DEFINE_INFORMATION2,exception_memcode FROM SLIPSTHANDLER_HSH WHERE SLIPFLAG = '1' AND DOWNLOADFLAG='N' AND NVL(BATCHNO,0)= 0 ";
                loSql += " AND exception_memcode='N'";
                loSql += ") A GROUP BY A.A,A.BOOKTYPE,A.SLIP_NO,A.QTY,A.SCRIP_CD,A.ISIN,A.TRADE_DT,A.UPLOAD_DT,A.DP_ID,A.DEPOSITORY,A.SETT_NO, ";
                loSql += "A.NOOFLOTS,A.AUTO_MIGRATION_FLG,A.MKTTYPE,A.PAYINDT,A.DELBUY,A.PAYINFLG,A.CLIENTTYPE,A.IBTCLIENT_CODE,A.CP_BENEFICIARIES_CODE,A.CP_REQUEST_CODE, ";
                // The three '' constants do not split any group.
                loSql += "A.FILLER,A.SEQNO,A.PARTY_CODE,A.BENFICIARYACCNO,A.CLIENT_CODE1,A.CLIENT_CODE2,'','','',A.EXCEPTION_MEMCODE ";
                loSql = loSql + ") A Left Outer  JOIN demsttransactionupload B on  A.ID =B.ID AND B.DOWNLOADFLAG='N'";
                // Only upload rows with today's pay-in date match; otherwise SLIP_ID is null.
                loSql = loSql + " and B.FIRM_CD=:pc_firm_cd and B.FINANCIAL_YR= :pc_year_cd and B.pay_in_dt=TRUNC(sysdate),SETT_MST C ";
                loSql = loSql + "where  A.SETT_NO= C.SETT_NO and CTRL_SETT_CD = " + settlementid + " AND C.SETT_STATUS='N'";
                loSql = loSql + "and A.exception_memcode='N'";
                // B.SLIP_ID is grouped, so a slip matching upload rows with different SLIP_IDs
                // returns one row per SLIP_ID.
                loSql += " GROUP BY A.A,A.BOOKTYPE,A.SLIP_NO,A.QTY,A.SCRIP_CD,A.ISIN,A.TRADE_DT,A.UPLOAD_DT,A.DP_ID,A.DEPOSITORY,A.SETT_NO, ";
                loSql += "C.MKT_TYPE,C.START_DT,C.END_DT,A.NOOFLOTS,A.AUTO_MIGRATION_FLG,A.MKTTYPE,A.PAYINDT,A.DELBUY,A.PAYINFLG,A.CLIENTTYPE,A.IBTCLIENT_CODE,A.CP_BENEFICIARIES_CODE,A.CP_REQUEST_CODE, ";
                loSql += "A.FILLER,A.SEQNO,A.PARTY_CODE,A.BENFICIARYACCNO,A.CLIENT_CODE1,A.CLIENT_CODE2,B.SLIP_ID ,A.EXCEPTION_MEMCODE";
                loSql += " ORDER BY A.Booktype, A.TRADE_DT, A.SETT_NO,A.SCRIP_CD";


                // The adapter is held on loLdcommon so the finally block disposes it. BindByName
                // is needed because :pc_exc_cd and :pc_cbook_type each occur three times, and one
                // named value fills every occurrence. Null arguments go as DBNull.
                loLdcommon.moDataadapter = new Oracle.ManagedDataAccess.Client.OracleDataAdapter(loSql, loLdcommon.gcConn);
                loLdcommon.moDataadapter.SelectCommand.BindByName = true;
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add("pc_exc_cd",
                    Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2).Value = (object)tcExchangecode ?? DBNull.Value;
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add("pc_cbook_type",
                    Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2).Value = (object)tcBooktypecode ?? DBNull.Value;
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add("pc_firm_cd",
                    Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2).Value = (object)loLdcommon.gcFirmnumber ?? DBNull.Value;
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add("pc_year_cd",
                    Oracle.ManagedDataAccess.Client.OracleDbType.Varchar2).Value = (object)loLdcommon.gcFinancialyear ?? DBNull.Value;
                var ldtblgrid = new System.Data.DataTable();
                loLdcommon.moDataadapter.Fill(ldtblgrid);
                if (ldtblgrid.Rows.Count == 0) {
                    if (loLdcommon.gcConn.State == ConnectionState.Open) {
                        loLdcommon.gcConn.Close();
                    }

                    loLdcommon.gcErrormessage = "There is no data for generation of slips";
                    ldtblgrid?.Dispose();
                    ldtblgrid = null;
                    ldtbl?.Dispose();
                    ldtbl = null;
                    return null;
                }

                // The success message is "00 " plus the row count, so 25 rows give "00 25". The
                // catch message also starts with "00", but is followed by "-ERRM-".
                loLdcommon.gcErrormessage = "00 " + ldtblgrid.Rows.Count;
                // Committing only here means the import procedures' work persists only when at
                // least one slip is returned.
                loOraTransaction.Commit();
                if (loLdcommon.gcConn.State == ConnectionState.Open) {
                    loLdcommon.gcConn.Close();
                }

                loSql = null;
                loOraTransaction?.Dispose();
                loOraTransaction = null;


                ldtbl?.Dispose();
                ldtbl = null;
                return ldtblgrid;
            } catch (Exception lobjException) {
                // Takes the number after "Host.cs" in the stack trace, so "Host.cs:123 :" gives
                // 123. It stays 0 when no such frame exists or the match is at position 0.
                var lnlineno = 0;

                if (System.Text.RegularExpressions.Regex.IsMatch(
                    lobjException.StackTrace,
                    @"(Host.cs.[0-9]* :)")) {
                    if (System.Text.RegularExpressions.Regex.Match(
                        lobjException.StackTrace,
                        @"(Host.cs.[0-9]* :)").Index > 0) {
                        lnlineno = Convert.ToInt32(System.Text.RegularExpressions.Regex.Match(
                            lobjException.StackTrace.Substring(
                                lobjException.StackTrace.IndexOf("Host.cs", 0) + 8), "^[0-9]+").Value);
                    }
                }

                // The message is "00-ERRM-<message>", a newline, then ":ERRS-Benupload:LINE-<n>".
                // loSql is empty in the log when the failure came before the query was built.
                loLdcommon.gcErrormessage = "00-ERRM-" + lobjException.Message + Environment.NewLine +
                                            ":ERRS-" + System.Reflection.MethodBase.GetCurrentMethod().Name +
                                            ":LINE-" + lnlineno;
                loLdcommon.WriteToErrorLog(
                    System.Reflection.MethodBase.GetCurrentMethod().Name,
                    lobjException.StackTrace,
                    loLdcommon.gcErrormessage,
                    loLdcommon.gcFirmnumber, loLdcommon.gcUserid,
                    loSql);
                if (loLdcommon.gcConn.State == ConnectionState.Open) {
                    loLdcommon.gcConn.Close();
                }

                return null;
            } finally {
                // Runs on success too, so loLdcommon has no connection afterwards.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }
        }
    }
}
