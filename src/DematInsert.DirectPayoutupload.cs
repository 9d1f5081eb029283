/*
 * Records an import-file status row through a stored procedure, checks that a settlement master
 * exists, and then runs one of two large Oracle queries to build and return the direct-payout rows
 * as a DataTable. Control runs in a fixed order: process-bitness check, connection check, status
 * call in its own committed transaction, settlement master lookup, payout query. All state is
 * shared through loLdcommon: its open connection gcConn, its adapter moDataadapter and its
 * gcErrormessage, which carries the outcome. Every failure returns null and leaves a message
 * there. Once the try block is entered, the finally block disposes the connection and sets it to
 * null, so the caller must supply a fresh connection for each call.
 */
using BLL;
using Shortage;
using System;
using System.Data;
using System.IO;
using System.Reflection;
using OracleClient = Oracle.ManagedDataAccess.Client;

namespace DematInsertion
{
    public partial class DematInsert : BllDisposable
    {
        /// <summary>
        /// Returns the payout rows, or null on failure with the reason in
        /// loLdcommon.gcErrormessage. The table-name arguments are concatenated straight into the
        /// SQL text. Each must name a table or view, or be a parenthesised subquery, that exposes
        /// the columns the query references.
        /// </summary>
        public DataTable DirectPayoutupload(int tnDatasessionid, string tcCashsettlementfilter, string tcPhysicalsettlementfilter, string tcDematsettlementfilter, string tcPayinpayoutsettlementfilter, string tcExCashsettlementfilter, Ldcommon.ldclasslibrary loLdcommon, string tcDematdetails, string tcFilename, string tcFileDirectory, LdAddon.ldclasslibrary loLdAddon, string tcExchangecode, string tcBooktypecode, int tnSettlement, string tcDepository, DateTime tdLedgerupto, string tcNodeliverysettlementfilter, string tcExchangeOperation,int tnNextSettlement, int tnSettlementtype, string tcMainFilename, DateTime tdTransactiondate, string tcFilelocation, int tnCommonFileformat, int tnAsbadetails)
        {

            #region 64 Bit Checking
            // Only a 32-bit process on a 64-bit OS is rejected, with message 1. On a 32-bit OS no
            // check is made.
            if (Environment.Is64BitOperatingSystem)
            {
                if (!Environment.Is64BitProcess)
                {
                    loLdcommon.gcErrormessage = ErrorMessageDisplaying.ErrMsg(loLdcommon, 1);
                    if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
                    return null;
                }
            }

            #endregion

            #region Connection Checking

            // The caller must open the connection; nothing here opens it. This return and the one
            // above happen before the try, so the finally block does not dispose the connection in
            // these two cases.
            if (loLdcommon.gcConn.State != ConnectionState.Open)
            {
                loLdcommon.gcErrormessage = ErrorMessageDisplaying.ErrMsg(loLdcommon, 122);
                return null;
            }

            #endregion

            // The result table is returned on success and disposed on the failure paths inside the
            // try.
            DataTable ldt_tmp = new DataTable();
            // Declared outside the try so the catch block can write the SQL text to the error log.
            // It is still empty if the failure happens before the query is built.
            var lccommand = string.Empty;
            try
            {
            // Reads the import file's size and last-write time from tcFilelocation concatenated
            // directly with tcFilename, so the location must already end with a separator. A
            // missing file throws and ends in the catch. The first three characters of the
            // returned stamp are dropped, and the remainder is sent as tcRetVal below.
            var tsFilestamp = loLdcommon.setUserImportFilesstat(tdTransactiondate, "456701", tcMainFilename, tcExchangecode, tcBooktypecode, tnSettlement, 0, 0, new FileInfo(tcFilelocation + tcFilename).Length, File.GetLastWriteTime(tcFilelocation + tcFilename), 0, 0).Substring(3);
            
            OracleClient.OracleTransaction loOraTransaction = null;
            // This transaction covers only the status procedure call and is committed straight
            // after it. The payout query later runs outside any transaction.
            loOraTransaction = loLdcommon.gcConn.BeginTransaction();
            OracleClient.OracleCommand loOracommand = new OracleClient.OracleCommand();
            int operationid;
            // Picks the operation id sent as tnOprtype. When tnAsbadetails is 1, the id is 208
            // whatever the operation. Otherwise "MC" gives 81 for the common file format and 8
            // without it, and any other operation gives 91 or 9. Example: tcExchangeOperation " MC
            // " trims to "MC", and tnCommonFileformat 0 then gives 8.
            if (tnAsbadetails == 1)
            {
                if (tcExchangeOperation.Trim() == "MC")
                {
                    operationid = 208;
                }
                else
                {
                    operationid = 208;
                }
            }
            else
            {
                if (tcExchangeOperation.Trim() == "MC")
                {
                    if (tnCommonFileformat == 1)
                    {
                        operationid = 81;
                    }
                    else
                    {
                        operationid = 8;
                    }
                }
                else
                {
                    if (tnCommonFileformat == 1)
                    {
                        operationid = 91;
                    }
                    else
                    {
                        operationid = 9;
                    }
                }
            }

            // BindByName is not set on this command, so ODP.NET binds these parameters by
            // position. The order of the Add calls below must match the procedure's parameter
            // order.
            loOracommand.CommandText = "cmsp_getuserimportfilesstatus";
            loOracommand.CommandType = CommandType.StoredProcedure;
            loOracommand.Connection = loLdcommon.gcConn;
            loOracommand.Transaction = loOraTransaction;

            OracleClient.OracleParameter loOraparaFirmnumber = new OracleClient.OracleParameter("tncmnfirmnumber", OracleClient.OracleDbType.Char, 10);
            loOracommand.Parameters.Add(loOraparaFirmnumber).Value = loLdcommon.gcFirmnumber;
            OracleClient.OracleParameter loOraparaFinyear = new OracleClient.OracleParameter("tncmnyear", OracleClient.OracleDbType.Char, 9);
            loOracommand.Parameters.Add(loOraparaFinyear).Value = loLdcommon.gcFinancialyear;
            OracleClient.OracleParameter loOraparaFilename = new OracleClient.OracleParameter("tcFilename", OracleClient.OracleDbType.Char, 100);
            loOracommand.Parameters.Add(loOraparaFilename).Value = tcFilename;
            OracleClient.OracleParameter loOraparaFileDirectory = new OracleClient.OracleParameter("tcFileDirectory", OracleClient.OracleDbType.Char, 100);
            loOracommand.Parameters.Add(loOraparaFileDirectory).Value = tcFileDirectory;
            OracleClient.OracleParameter loOraparaUserId = new OracleClient.OracleParameter("tnUserid", OracleClient.OracleDbType.Int16);
            // The user id is always sent as 0, not loLdcommon.gcUserid.
            loOracommand.Parameters.Add(loOraparaUserId).Value = 0;
            OracleClient.OracleParameter loOraparaOprtype = new OracleClient.OracleParameter("tnOprtype", OracleClient.OracleDbType.Int16);
            loOracommand.Parameters.Add(loOraparaOprtype).Value = operationid;
            OracleClient.OracleParameter loOraparaExchangecode = new OracleClient.OracleParameter("tcexchange", OracleClient.OracleDbType.Char, 4);
            loOracommand.Parameters.Add(loOraparaExchangecode).Value = tcExchangecode;
            OracleClient.OracleParameter loOraparaSettlementno = new OracleClient.OracleParameter("tnsettlementno", OracleClient.OracleDbType.Int32);
            loOracommand.Parameters.Add(loOraparaSettlementno).Value = tnSettlement;
            OracleClient.OracleParameter loOraparasettype = new OracleClient.OracleParameter("tnSettype", OracleClient.OracleDbType.Int32);
            loOracommand.Parameters.Add(loOraparasettype).Value = tnSettlementtype;
            OracleClient.OracleParameter loOraparaRetVal;
            // The book type is passed only for "D" or "B". Any other code is replaced by a single
            // space character.
            if ((tcBooktypecode == "D" || tcBooktypecode == "B"))
            {
                OracleClient.OracleParameter loOraparaBooktype = new OracleClient.OracleParameter("tcbooktype", OracleClient.OracleDbType.Char, 2);
                loOracommand.Parameters.Add(loOraparaBooktype).Value = tcBooktypecode;
            }
            else
            {
                OracleClient.OracleParameter loOraparaBooktype = new OracleClient.OracleParameter("tcbooktype", OracleClient.OracleDbType.Char, 2);
                loOracommand.Parameters.Add(loOraparaBooktype).Value = ' ';
            }
            // The stamp string from the setUserImportFilesstat call above is bound here as the
            // procedure's tcRetVal value.
            loOraparaRetVal = new OracleClient.OracleParameter("tcRetVal", OracleClient.OracleDbType.Char);
            loOracommand.Parameters.Add(loOraparaRetVal).Value = tsFilestamp;

            loOracommand.ExecuteNonQuery();
            loOraTransaction.Commit();
            // The command, most of its parameters and the transaction are disposed only here,
            // after a successful commit.
            if (loOraparaFirmnumber != null)
                loOraparaFirmnumber.Dispose();
            if (loOraparaFinyear != null)
                loOraparaFinyear.Dispose();
            if (loOraparaFilename != null)
                loOraparaFilename.Dispose();
            if (loOraparaFileDirectory != null)
                loOraparaFileDirectory.Dispose();
            if (loOraparaUserId != null)
                loOraparaUserId.Dispose();
            if (loOraparaOprtype != null)
                loOraparaOprtype.Dispose();
            if (loOraparaExchangecode != null)
                loOraparaExchangecode.Dispose();
            if (loOraparaSettlementno != null)
                loOraparaSettlementno.Dispose();
            if (loOraparasettype != null)
                loOraparasettype.Dispose();
            if (loOracommand != null)
                loOracommand.Dispose();
            if (loOraTransaction != null)
                loOraTransaction.Dispose();

                #region Read Settlementmaster
                // Product segment 10 and the current time are passed to the settlement master
                // lookup along with the exchange, book type and settlement number.
                var lnProductsegment = 10;
                DataTable ldtbl_settlementdetils = new DataTable();
                ldtbl_settlementdetils = loLdAddon.getSettlementmaster(tnDatasessionid, lnProductsegment, tcExchangecode, tcBooktypecode, tnSettlement, DateTime.Now, loLdcommon);
                // The lookup reports success by leaving gcErrormessage starting with "OK". Any
                // other prefix returns null and keeps the callee's message. A message shorter than
                // two characters makes Substring throw, which ends in the catch.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
                    if (ldt_tmp != null)
                    {
                        ldt_tmp?.Dispose();
                    }
                    if (ldtbl_settlementdetils != null)
                    {
                        ldtbl_settlementdetils?.Dispose();
                    }

                    return null;
                }
                // A settlement with no master rows fails with message 1018 before the payout query
                // is run.
                if (ldtbl_settlementdetils.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = ErrorMessageDisplaying.ErrMsg(loLdcommon, 1018);
                    if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
                    if (ldt_tmp != null)
                    {
                        ldt_tmp?.Dispose();
                    }
                    if (ldtbl_settlementdetils != null)
                    {
                        ldtbl_settlementdetils?.Dispose();
                    }
                    return null;
                }
                #endregion

                lccommand = string.Empty;
                #region Direct payout query
                // Format 0 returns only the basic payout columns. Any other value of
                // tnCommonFileformat selects the variant below, which also returns PAN, holder
                // names, dates and address lines.
                if (tnCommonFileformat == 0)
                {
                    // The accpids, benids and bids blocks take payin/payout rows with Ben_Code
                    // '3', '40' and '41'. The ben block is bids plus benids, and acc is accpids
                    // plus benids. The big block takes cash rows with a negative
                    // ms_erg_stt_tax_amt whose slip number matches a demat reason code. It then
                    // adds every such negative cash row again with the fixed codes '0002' and
                    // '000000', so a matched row also appears a second time. The no-delivery join
                    // keeps a row only when sauda_Date is before rt.Exemkind. A blank or null
                    // Exemkind becomes sauda_Date+1, which always passes.
                    lccommand +="SELECT Account Accno,Stk_Code ISIN,big.Btype Berapiid," +
                    "big.Bpid Berapid," +
                    "Quantity,Execution Transdate,Ben_Code,big.Firmnumber Firmnumber FROM" +
                    "(with accpids as " +
                    "(SELECT Matching_Num Executionnumber,MFQS_Accp_Bpid Bpid,MFQS_Accp_BType Btype" +
                    " FROM " + tcPayinpayoutsettlementfilter +" t11" +
                    " WHERE t11.Firmnumber = :firmnumber AND Ben_Code = '3' " +
                    "), " +
                    "benids as" +
                    "(SELECT Matching_Num Executionnumber,MFQS_Accp_Bpid Bpid,MFQS_Accp_BType Btype " +
                    "FROM " + tcPayinpayoutsettlementfilter + " t11" +
                    " WHERE t11.Firmnumber = :firmnumber AND Ben_Code = '40' " +
                    "),bids as" +
                    "(SELECT Matching_Num Executionnumber,MFQS_Accp_Bpid Bpid,MFQS_Accp_BType Btype " +
                    "FROM " + tcPayinpayoutsettlementfilter + " t11" +
                    " WHERE t11.Firmnumber = :firmnumber AND Ben_Code = '41' " +
                    ")," +
                    "big AS" +
                    "(SELECT Ms_firmnumber," +
                    "Ms_sauda_date, Ms_settno, Ms_settcatg, Ms_cltcode," +
                    "Ms_qty, Ms_Rrno, Tt_fromno Ben_Code ," +
                    "Tt_toterminal Matching_Num" +
                    " FROM " + tcCashsettlementfilter+" tc" +
                    " INNER JOIN  " + tcDematsettlementfilter + " td ON tc.firmnumber = td.Firmnumber " +
                    "AND td.Firmnumber = :firmnumber AND tc.ms_erg_stt_tax_amt < 0 " +
                    "AND td.tt_reasoncode = tc.ms_slipno" +
                    " LEFT OUTER JOIN " + tcNodeliverysettlementfilter+ "  rt ON tc.ms_settno = rt.Settnumber " +
                    "AND tc.ms_cltcode = rt.Clientcode AND tc.firmnumber = rt.Firmnumber " +
                    "AND tc.ms_scripcode = rt.Scripcode AND rt.Firmnumber = :firmnumber" +
                    " WHERE TS_HLD_FLGON = '2' AND tc.firmnumber = :firmnumber " +
                    "AND sauda_Date < (decode(nvl(rt.Exemkind,' '),' ',sauda_Date+1,rt.Exemkind))  " +
                    " UNION ALL " +
                    "SELECT Ms_firmnumber," +
                    "Ms_sauda_date, Ms_settno, Ms_settcatg, Ms_cltcode, " +
                    "Ms_qty, Ms_Rrno, '0002' Ben_Code, '000000' Matching_Num" +
                    " FROM " + tcCashsettlementfilter+" tc " +
                    "WHERE tc.ms_erg_stt_tax_amt < 0 AND tc.firmnumber = :firmnumber )," +
                    "ben AS" +
                    "(SELECT * FROM(SELECT * FROM bids " +
                    "UNION ALL " +
                    "SELECT  * FROM benids) ll), " +
                    "acc AS " +
                    "(SELECT * FROM " +
                    "(SELECT * FROM accpids " +
                    "UNION ALL" +
                    " SELECT  * FROM benids)ff)" +
                    " SELECT Ms_sauda_date Execution,Ms_cltcode Account,Ms_qty Quantity,Stk_Code,Ms_firmnumber Firmnumber," +
                    "Dpm_Dpid Dpid,Dpm_Deptid Dptd,Dpm_Dpam_Id,Dpam_Sba_No,Dpam_Sba_Name, Matching_Num,Ben_Code,Ms_settno Setlmnt,Ms_settcatg Setlmnttype,acc.Btype,acc.Bpid" +
                    "  FROM big Inner JOIN " + tcDepository + " ON Dpam_Dpm_Id = dp_accid AND dp_del ='N'" +
                    " left outer join  " + tcExCashsettlementfilter + "  r2 ON Ms_settno = rr_settno AND Ms_settcatg = rr_settype" +
                    " Inner JOIN scripmaster ON scd_Rrno = Ms_Rrno" +
                    " LEFT OUTER JOIN ben  ON Ben_Code = Matching_Num" +
                    " LEFT OUTER JOIN acc  ON acc.Executionnumber = Matching_Num WHERE Ms_firmnumber = :firmnumber) big";
                }
                else
                {
                    // Same blocks and filters as the format-0 query, plus a left join to dematacc
                    // on Matching_Num for holder details. The first holder's date is formatted as
                    // MM/DD/YYYY, and the other dates are returned unformatted. Rows with no
                    // dematacc match are still returned, with those columns null.
                    lccommand += "SELECT Account Accno, Stk_Code ISIN, big.Btype Berapiid," +
                    "big.Bpid Berapid," +
                    "Quantity, Execution Transdate, Ben_Code, big.Firmnumber Firmnumber, " +
                    "Pan Pan, big.Firstname Name1, big.Hofccode Cde1, " +
                    "TO_CHAR(big.Firstdpdobregn, 'MM/DD/YYYY') Dob1, " +
                    "big.Regaddr11 Add1, big.Regaddr21 Add2, " +
                    "big.Regaddr31 Add3, big.Secondname Name2, big.Seconddpdobregn dob2, " +
                    "big.Secondpandetails Pan2, big.Thirdname Name3, big.Thirddpdobregn dob3, " +
                    "big.Thirdpandetails Pan3 " +
                    "FROM (WITH accpids AS" +
                    "(SELECT Matching_Num Executionnumber, MFQS_Accp_Bpid Bpid, MFQS_Accp_BType Btype " +
                    "FROM " + tcPayinpayoutsettlementfilter + " t11 " +
                    "WHERE t11.Firmnumber = :firmnumber " +
                    "AND Ben_Code = '3'), " +
                    "benids AS " +
                    "(SELECT Matching_Num Executionnumber, MFQS_Accp_Bpid Bpid, MFQS_Accp_BType Btype " +
                    "FROM " + tcPayinpayoutsettlementfilter + " t11 " +
                    "WHERE t11.Firmnumber = :firmnumber " +
                    "AND Ben_Code = '40' " +
                    "), bids AS " +
                    "(SELECT Matching_Num Executionnumber, MFQS_Accp_Bpid Bpid, MFQS_Accp_BType Btype " +
                    "FROM " + tcPayinpayoutsettlementfilter + " t11 " +
                    "WHERE t11.Firmnumber = :firmnumber " +
                    "AND Ben_Code = '41' " +
                    ") , " +
                    "big AS " +
                    "(SELECT Ms_firmnumber, Ms_sauda_date, Ms_settno, Ms_settcatg, Ms_cltcode, Ms_qty, Ms_Rrno, Tt_fromno Ben_Code , Tt_toterminal Matching_Num" +
                    " FROM " + tcCashsettlementfilter+ " tc" +
                    " INNER JOIN  " + tcDematsettlementfilter + "  td ON tc.firmnumber = td.Firmnumber AND td.Firmnumber = :firmnumber AND tc.ms_erg_stt_tax_amt < 0 AND td.tt_reasoncode = tc.ms_slipno " +
                    "LEFT OUTER JOIN " + tcNodeliverysettlementfilter + "  rt ON tc.ms_settno = rt.Settnumber AND tc.ms_cltcode = rt.Clientcode AND tc.firmnumber = rt.Firmnumber AND tc.ms_scripcode = rt.Scripcode AND rt.Firmnumber = :firmnumber" +
                    " WHERE TS_HLD_FLGON = '2' AND tc.firmnumber = :firmnumber AND sauda_Date < (decode(nvl(rt.Exemkind,' '),' ',sauda_Date+1,rt.Exemkind)) " +
                    "  UNION ALL " +
                    "SELECT Ms_firmnumber, Ms_sauda_date, Ms_settno, Ms_settcatg, Ms_cltcode, Ms_qty, Ms_Rrno, '0002' Ben_Code, '000000' Matching_Num" +
                    " FROM " + tcCashsettlementfilter + "  tc " +
                    "WHERE tc.ms_erg_stt_tax_amt < 0 AND tc.firmnumber = :firmnumber ), " +
                    "ben AS " +
                    "(SELECT * FROM(SELECT * FROM bids UNION ALL SELECT  * FROM benids) ll), " +
                    "acc AS (SELECT * FROM (SELECT * FROM accpids UNION ALL SELECT  * FROM benids) ff) " +
                    " SELECT Ms_sauda_date Execution,Ms_cltcode Account,Ms_qty Quantity,Stk_Code," +
                    "Ms_firmnumber Firmnumber, Dpass_Pan pan,"+
                    " dpass_fname Firstname,dpass_Hofc Hofccode,"+
                    " Dpass_datereg Firstdpdobregn,  " +
                    " Dpass_PRaddr1 Regaddr11,Dpass_PRaddr2 Regaddr21,  " +
                    " Dpass_PRaddr3 Regaddr31,  " +
                    " Dpass_sname1 Secondname, dpass_fname1 Thirdname, dpass_Sdatereg seconddpdobregn,"+
                    " dpass_Span Secondpandetails, dpass_Sdatereg Thirddpdobregn,dpass_Spandetails Thirdpandetails," +
                    "Dpm_Dpid Dpid,Dpm_Deptid Dptd,Dpm_Dpam_Id,Dpam_Sba_No,Dpam_Sba_Name, Matching_Num,Ben_Code,Ms_settno Setlmnt,Ms_settcatg Setlmnttype,acc.Btype,acc.Bpid" +
                    "  FROM big" +
                    " Inner JOIN " + tcDepository + "  ON Dpam_Dpm_Id = dp_accid AND dp_del ='N'" +
                    " left outer join  " + tcExCashsettlementfilter + "  r2 ON Ms_settno = rr_settno AND Ms_settcatg = rr_settype" +
                    " Inner JOIN scripmaster ON scd_Rrno = Ms_Rrno" +
                    " LEFT OUTER JOIN dematacc ON dematacc.accountid = matching_num" +
                    " LEFT OUTER JOIN ben  ON Ben_Code = Matching_Num" +
                    " LEFT OUTER JOIN acc  ON acc.Executionnumber = Matching_Num WHERE Ms_firmnumber = :firmnumber) big";
                }
                #endregion

                // The adapter is stored on loLdcommon so the finally block disposes it on every
                // path.
                loLdcommon.moDataadapter = new OracleClient.OracleDataAdapter(lccommand, loLdcommon.gcConn);
                // The :firmnumber placeholder occurs many times in the query. Binding by name lets
                // this one parameter fill every occurrence; positional binding would need one
                // parameter per occurrence.
                loLdcommon.moDataadapter.SelectCommand.BindByName = true;
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add("firmnumber", OracleClient.OracleDbType.Char).Value = loLdcommon.gcFirmnumber;

                // The connection is still open from the status call, so Fill runs the query on it
                // directly.
                loLdcommon.moDataadapter.Fill(ldt_tmp);
                // An empty result returns null with message 122, the same code used above for a
                // closed connection.
                if (ldt_tmp.Rows.Count == 0)
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
                    loLdcommon.gcErrormessage = ErrorMessageDisplaying.ErrMsg(loLdcommon, 122);
                    if (ldt_tmp != null)
                    {
                        ldt_tmp.Rows.Clear();
                        ldt_tmp.Dispose();
                    }
                    if (ldtbl_settlementdetils != null)
                    {
                        ldtbl_settlementdetils.Rows.Clear();
                        ldtbl_settlementdetils.Dispose();
                    }
                    return null;
                }
                // Success is reported with the row count. Example: 25 rows gives "NO Errors
                // Recordes = 25". The string does not start with "OK".
                loLdcommon.gcErrormessage = "NO Errors Recordes = " + ldt_tmp.Rows.Count.ToString();
                // The connection is closed here, and the finally block then disposes it before the
                // table is returned.
                if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
                if (ldtbl_settlementdetils != null)
                {
                    ldtbl_settlementdetils.Rows.Clear();
                    ldtbl_settlementdetils.Dispose();
                }
                lccommand = null;

                return ldt_tmp;
            }
            catch (Exception error)
            {
                int nerrorno = 0;
                if (System.Text.RegularExpressions.Regex.IsMatch(error.StackTrace, "ScriptModule"))
                    if (System.Text.RegularExpressions.Regex.Match(error.StackTrace, "ScriptModule").Index > 0)
                        nerrorno = Convert.ToInt32(System.Text.RegularExpressions.Regex.Match(error.StackTrace.Substring(error.StackTrace.IndexOf("blc:line", 0) + 9), "^[0-9]+").Value);
                // The "File" label actually carries the current method's name.
                loLdcommon.gcErrormessage = "Error # : " + error.Message + System.Environment.NewLine + "File : " + MethodBase.GetCurrentMethod().Name + "  Line # : " + nerrorno.ToString();
                // The log entry includes the SQL text held in lccommand, which is empty when the
                // failure happened before the query was built.
                loLdcommon.WriteToErrorLog(MethodBase.GetCurrentMethod().Name, error.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, lccommand);
                if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
                return null;
            }
            finally
            {

                // Runs after every exit from the try, including its early returns. gcConn is set
                // to null, so loLdcommon cannot reuse this connection afterwards.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }
        }

    }
}
