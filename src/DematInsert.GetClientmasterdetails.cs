/*
 * Reads a client's share holdings for one firm, product, exchange and internal code up to a ledger
 * date from the client master and a depository-specific shares table, and returns them as a
 * DataTable. The method first checks process bitness, that the connection held by loLdcommon is
 * open, and that the depository name is a plain identifier. It then runs one Oracle query whose
 * first row is a placeholder unioned with the real rows. Results and failures are reported through
 * loLdcommon.gcErrormessage, with null returned on failure or when no real rows exist. Once the
 * query block is entered, the shared connection is disposed and set to null, so each call needs a
 * freshly opened connection.
 */
namespace DematInsertion
{
    #region NameSpace Inclusion Region

    using System;
    using Shortage;
    using System.Data;
    using Oracle.ManagedDataAccess.Client;
    using System.Text.RegularExpressions;
    using System.Reflection;
    using System.Diagnostics;
    using System.Transactions;
    using System.Windows.Forms;

    #endregion

    public partial class DematInsert : BLL.BllDisposable
    {
        #region getClientmasterdetails

        /// <summary>
        /// Returns null whenever anything fails; callers should read gcErrormessage for the reason.
        /// On success the table's first row is always the blank placeholder row, not client data.
        /// </summary>
        public DataTable getClientmasterdetails(string tcExchangecode, string tcClientcode, Int32 tnProductcode, Ldcommon.ldclasslibrary loLdcommon, string tcDepository, DateTime tdLedgerupto, string tcInternalcode)
        {
            // Only a 64-bit OS triggers the bitness check, which rejects a 32-bit process; on a
            // 32-bit OS this check is skipped.
            if (Environment.Is64BitOperatingSystem == true)
            {
                #region Process running on 64bit verion of Opearting System

                //***Validate the process is running as 64 bit
                if (Environment.Is64BitProcess == false)
                {
                    loLdcommon.gcErrormessage = "Incorrect installation found,Install Microsoft.Ace.Oledb.12.0 which is 64 Bit compatible";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    // These early returns happen before the try, so the finally does not run and
                    // gcConn is closed but still assigned.
                    return null;
                }

                #endregion
            }

            //***Validate Firm is Connected or not
            if (loLdcommon.gcConn.State != ConnectionState.Open)
            {
                loLdcommon.gcErrormessage = "Firm is not connected";
                return null;
            }

            //***Validate Depository forms a plain table name prefix
            if (string.IsNullOrEmpty(tcDepository) || !Regex.IsMatch(tcDepository, "^[A-Za-z][A-Za-z0-9_$#]*$"))
            {
                // The depository name is concatenated into the table name as tcDepository +
                // "_shares", because identifiers cannot be bound as parameters. The pattern
                // requires a letter followed by letters, digits, _, $ or #; for example "NSDL"
                // gives NSDL_shares, while "NSDL x" or "" is rejected here.
                loLdcommon.gcErrormessage = "Invalid depository";
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return null;
            }

            DataTable dt = new DataTable();
            string sqlcmd = string.Empty;
            try
            {
                //Common Validation Ends Here

                #region Getting the AC Master details

                sqlcmd = string.Empty;
                // This Dual row fixes the column list and order for the UNION ALL, so a successful
                // query always returns at least one row. Oracle treats '' as NULL, so its text
                // columns come back null and its numeric columns come back zero.
                sqlcmd = "Select 0 As Docseq, ";
                sqlcmd = sqlcmd + "''  As  Prodcode, ";
                sqlcmd = sqlcmd + "''  As Dp_Id,";
                sqlcmd = sqlcmd + "''  As Ben_Acct, ";
                sqlcmd = sqlcmd + "0   As Qty, ";
                sqlcmd = sqlcmd + "''  As Isin_No, ";
                sqlcmd = sqlcmd + "''  As Folio_No, ";
                sqlcmd = sqlcmd + "''  As Nominee, ";
                sqlcmd = sqlcmd + "''  As Certno, ";
                sqlcmd = sqlcmd + "''  As Ref_Type, ";
                sqlcmd = sqlcmd + "''  As Ref_No, ";
                sqlcmd = sqlcmd + "''  As Cmr_No, ";
                sqlcmd = sqlcmd + "''  As Cmr_Date, ";
                sqlcmd = sqlcmd + "''  As Sign_Date, ";
                sqlcmd = sqlcmd + "''  As Hldr_Name, ";
                sqlcmd = sqlcmd + "''  As Hld_Name2, ";
                sqlcmd = sqlcmd + "''  As Hld_Name3, ";
                sqlcmd = sqlcmd + "''  As New_folio_No, ";
                sqlcmd = sqlcmd + "''  As Account_Name, ";
                sqlcmd = sqlcmd + "''  As Clearing_Member, ";
                sqlcmd = sqlcmd + "''  As Custodian, ";
                sqlcmd = sqlcmd + "0   As Doc_Seq,";
                sqlcmd = sqlcmd + "''  As Password,";
                sqlcmd = sqlcmd + "''  As Req_No,";
                sqlcmd = sqlcmd + "''  As Request_type, ";
                sqlcmd = sqlcmd + "''  As Request_reqno, ";
                sqlcmd = sqlcmd + "''  As Sett_type ";
                sqlcmd = sqlcmd + "From Dual ";
                sqlcmd = sqlcmd + "Union All ";


                // The second branch returns one row for each pairing of a matching client master
                // row with a matching shares row. Both tables are filtered on the same firm
                // number.
                sqlcmd = sqlcmd + "Select  acshares.docseq ";
                sqlcmd = sqlcmd + ",  acmaster.Isin_Code As Prodcode";
                sqlcmd = sqlcmd + ",  NVL(acshares.dpid_NsdlActid,'') As Dp_Id";
                sqlcmd = sqlcmd + ",  NVL(acshares.clientid_NsdlActid,'') As Ben_Acct";
                sqlcmd = sqlcmd + ",  NVL(acshares.Quantity,0) As Qty";
                sqlcmd = sqlcmd + ",  NVL(acmaster.isin_code,'') As Isin_No";
                sqlcmd = sqlcmd + ",  NVL('','') As Folio_No";
                sqlcmd = sqlcmd + ",  NVL('','') As Nominee";
                sqlcmd = sqlcmd + ",  NVL(acshares.certno,0) As Certno";
                sqlcmd = sqlcmd + ",  NVL('X','') As Ref_Type";
                sqlcmd = sqlcmd + ",  NVL('','') As Ref_No";
                sqlcmd = sqlcmd + ",  NVL('','') As Cmr_No";
                sqlcmd = sqlcmd + ",  NVL('','') As Cmr_Date";
                sqlcmd = sqlcmd + ",  NVL('','') As Sign_Date";
                sqlcmd = sqlcmd + ",  NVL(acshares.Clientname,'') As Hldr_Name";
                sqlcmd = sqlcmd + ",  NVL(acshares.Clientname1,'') As Hld_Name2";
                sqlcmd = sqlcmd + ",  NVL(acshares.Clientname2,'') As Hld_Name3";
                sqlcmd = sqlcmd + ",  NVL('','') As New_folio_No";
                sqlcmd = sqlcmd + ",  NVL('', '') As Account_Name";
                sqlcmd = sqlcmd + ",  NVL('', '') As Clearing_Member";
                sqlcmd = sqlcmd + ",  NVL(acmaster.Depository,'') As Custodian";
                sqlcmd = sqlcmd + ",  NVL(acshares.docseq,0) As Doc_Seq";
                sqlcmd = sqlcmd + ",  ' ' As Password";
                sqlcmd = sqlcmd + ",  NVL('',' ') as Req_no";
                sqlcmd = sqlcmd + ",  ' ' As Request_type";
                // Request_reqno joins the DP id and the client id into one string.
                sqlcmd = sqlcmd + ",  NVL(NVL(acshares.DpId_NsdlActId,'') || NVL(acshares.ClientId_NsdlActId,''),'') As Request_reqno";
                sqlcmd = sqlcmd + ",  ' ' As Sett_Type";

                sqlcmd = sqlcmd + " From ";
                sqlcmd = sqlcmd + "        commondp.clientmaster acmaster ";
                sqlcmd = sqlcmd + "      , " + tcDepository + "_shares acshares ";
                sqlcmd = sqlcmd + " Where ";
                sqlcmd = sqlcmd + "       acmaster.companycode    = :firmnumber ";
                sqlcmd = sqlcmd + " And   acmaster.Productcode   =  :productcode ";
                sqlcmd = sqlcmd + " And   acmaster.exchangecode   = :exchangecode ";
                // Exchange type is a fixed literal, so only CAPITAL segment records qualify.
                sqlcmd = sqlcmd + " And   acmaster.Exchangetype   = '" + "CAPITAL" + "' ";
                sqlcmd = sqlcmd + " And   acmaster.Clientcode     = :clientcode ";

                sqlcmd = sqlcmd + " And   acshares.companycode    = :firmnumber ";
                sqlcmd = sqlcmd + " And   acshares.Internalcode   = :internalcode ";
                sqlcmd = sqlcmd + " And   acshares.Transactiondate <= :ledgerupto ";
                sqlcmd = sqlcmd + "Order By docseq desc ";


                OracleCommand loCommand = new OracleCommand(sqlcmd, loLdcommon.gcConn);
                // Name binding is needed because :firmnumber appears twice and the parameters are
                // added in a different order from their placeholders. With positional binding,
                // each occurrence would need its own value in order.
                loCommand.BindByName = true;
                loCommand.Parameters.Add("firmnumber", loLdcommon.gcFirmnumber);
                loCommand.Parameters.Add("productcode", tnProductcode);
                loCommand.Parameters.Add("exchangecode", tcExchangecode);
                loCommand.Parameters.Add("clientcode", tcClientcode);
                loCommand.Parameters.Add("internalcode", tcInternalcode);
                // The date is passed as dd/MMM/yyyy text, so the comparison with Transactiondate
                // relies on Oracle's implicit conversion under the session's date settings.
                loCommand.Parameters.Add("ledgerupto", tdLedgerupto.ToString("dd/MMM/yyyy"));

                // The adapter is stored on loLdcommon so that the finally block can dispose it.
                loLdcommon.moDataadapter = new OracleDataAdapter(loCommand);
                loLdcommon.moDataadapter.Fill(dt);

                // Because the placeholder row is always present, a count of 1 means no real shares
                // rows were found. For example, two matching shares rows produce 3 rows and pass
                // this check.
                if (dt.Rows.Count <= 1)
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    loLdcommon.gcErrormessage = "No new Cmr entries found for Selected records";
                    return null;
                }

                // The reported count includes the placeholder row.
                loLdcommon.gcErrormessage = "Successfully fetched  dataset of  - " + dt.Rows.Count;

                #endregion

                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }

                sqlcmd = null;
                return dt;
            }
            catch (Exception ex)
            {
                // The line number is taken from the first "line N" in the stack trace, which
                // appears only when debug symbols are available. Otherwise lnLineNo stays 0.
                int lnLineNo = 0;
                if (Regex.IsMatch(ex.StackTrace, "line ([0-9]+)"))
                {
                    if (Regex.Match(ex.StackTrace, "line ([0-9]+)").Index > 0)
                    {
                        lnLineNo = Convert.ToInt32(Regex.Match(ex.StackTrace, "line ([0-9]+)").Groups[1].Value);
                    }
                }
                loLdcommon.gcErrormessage = "Error: " + ex.Message + Environment.NewLine  +
                                            "Source: DematInsert/" + MethodInfo.GetCurrentMethod().Name + ":" + lnLineNo.ToString();
                // The SQL text is logged alongside the error so that the failing query can be
                // reproduced.
                loLdcommon.WriteToErrorLog(MethodInfo.GetCurrentMethod().Name, ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, sqlcmd);
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return null;
            }
            finally
            {
                // This runs after every return inside the try, including the null returns. It
                // disposes the adapter and the connection and nulls both, so loLdcommon needs a
                // new connection before it is used again.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }
        }


        #endregion
    }
}
