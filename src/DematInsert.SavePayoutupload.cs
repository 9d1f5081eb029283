/*
 * Reads a payout XML file, sorts its rows by counter account and BO, writes them as
 * comma-separated payout lines to a text file, and passes that file to CopyFiletoServer.
 * SavePayoutupload first checks process bitness and the open connection on loLdcommon, maps the
 * source (or the direct-upload flag) to a pay type and DP id, and requires getSettlementmaster to
 * report OK and return at least one row. Each row whose BENEFIT_FLAG is 0 gets a detail line; the
 * first such row of each account/BO run (every such row when the account is 0) also gets a netted
 * line, written first, that carries the run's summed quantity. Both kinds of line use a count and
 * pDPTrxno read from dpmaster through loLdcommon.moDataadapter. The outcome is reported in
 * loLdcommon.gcErrormessage, and once the try block is entered the connection on loLdcommon is
 * disposed and set to null on every exit, so the caller cannot reuse it.
 */
using System;
using System.IO;
using System.Data;
using System.Data.Common;
using System.Reflection;
using Oracle.ManagedDataAccess.Client;
using System.Text.RegularExpressions;

namespace DematInsertion
{
    public partial class DematInsert : BLL.BllDisposable
    {
        /// <summary>
        /// Returns true only after the text file has been written and CopyFiletoServer succeeds.
        /// tnHoldalwaysclear set to 1 forces the clearing-account route for non-direct rows. A
        /// blank tcFilepath means the system temp folder. tlDirectupload changes the pay type, the
        /// date source and the account preference.
        /// </summary>
        public bool SavePayoutupload(int tnDatasessionid, string tcSource, Ldcommon.ldclasslibrary loLdcommon, string tcFileDirectory,
           string tcExchangecode, string tcBooktypecode, int tnSettlement, string tcDepository, DateTime tdTransactiondate,
           string tcPayoutxmlfile, string tcFilepath, int tnHoldalwaysclear, LdAddon.ldclasslibrary loLdAddon, DateTime tdPayoutdate, Boolean tlDirectupload)
        {
            // The bitness check applies only on a 64-bit OS, where a 32-bit process is refused.
            // This return and the next one come before the try, so the finally block that disposes
            // the connection does not run for them.
            if (Environment.Is64BitOperatingSystem)
            {
                if (!Environment.Is64BitProcess)
                {
                    loLdcommon.gcErrormessage = "Please use 64 bit Console for this process";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return false;
                }
            }

            // The caller must open gcConn first. A closed connection is only reported and is left
            // as it is.
            if (loLdcommon.gcConn.State != ConnectionState.Open)
            {
                loLdcommon.gcErrormessage = "Problem in Connecting Backend Console";
                return false;
            }

            DataTable loDt = new DataTable();
            DataTable loTempDt = new DataTable();
            DataTable loSetDt = new DataTable();
            StreamWriter loSWriter = null;
            string loSql = string.Empty;
            try
            {
                int lnPaytype = 0;
                string lcDpid = "";

                // Direct upload skips the source mapping entirely: the pay type is 1 and the DP id
                // is the trimmed depository.
                if (tlDirectupload )
                {
                    lnPaytype = 1;
                    lcDpid = tcDepository.Trim();                  
                }
                else
                {
                    // The source is trimmed but matched case-sensitively, so "general" falls to
                    // default. DISPUTE_RETURN shares pay type 2 with DISPUTE.
                    // DIRECTSETTLEEDBYEXCHANGE takes tcDepository untrimmed.
                    switch (tcSource.Trim())
                    {
                        case "GENERAL":
                            lnPaytype = 11;
                            lcDpid = "1200000000000001"; break;
                        case "DISPUTE":
                        case "DISPUTE_RETURN":
                            lnPaytype = 2;
                            lcDpid = "1200000000000001"; break;
                        case "BENEFICIARY":
                            lnPaytype = 3;
                            lcDpid = "1200000000000002"; break;
                        case "CORPORATE":
                            lnPaytype = 4;
                            lcDpid = "1200000000000002"; break;
                        case "PAY_DP_TO_CM":
                            lnPaytype = 9;
                            lcDpid = "1200000000000002"; break;
                        case "DIRECTSETTLEEDBYEXCHANGE":
                            lnPaytype = 11; lcDpid = tcDepository; break;
                        default:
                            // Returning here still passes through the finally block, which
                            // disposes the connection.
                            loLdcommon.gcErrormessage = "Source is not available in options";
                            return false;
                    }
                }
                
                int lnAutosettlementid = 10;
                loSetDt = new DataTable();
                // The settlement is looked up with the fixed id 10 and the current time. Success
                // is signalled by gcErrormessage starting with "OK", not by the returned table.
                loSetDt = loLdAddon.getSettlementmaster(tnDatasessionid, lnAutosettlementid, tcExchangecode, tcBooktypecode, tnSettlement, DateTime.Now, loLdcommon);
                // A message shorter than two characters makes Substring throw, and that ends up in
                // the catch block below.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    loSWriter?.Dispose();
                    loSWriter = null;
                    loDt?.Dispose();
                    loDt = null;
                    loSetDt?.Dispose();
                    loSetDt = null;
                    loTempDt?.Dispose();
                    loTempDt = null;
                    return false;
                }

                // An OK message with an empty settlement table is still treated as a failure.
                if (loSetDt.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "Expected Settlement Not found.Please check in the Server";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    loSWriter?.Dispose();
                    loSWriter = null;
                    loDt?.Dispose();
                    loDt = null;
                    loSetDt?.Dispose();
                    loSetDt = null;
                    loTempDt?.Dispose();
                    loTempDt = null;
                    return false;
                }


                // The file is checked only after the settlement lookup, so a missing file is
                // reported only when the settlement exists.
                if (!File.Exists(tcPayoutxmlfile))
                {
                    loLdcommon.gcErrormessage = "Supplied XML File " + tcPayoutxmlfile + " does not exists.";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    loSWriter?.Dispose();
                    loSWriter = null;
                    loDt?.Dispose();
                    loDt = null;
                    loSetDt?.Dispose();
                    loSetDt = null;
                    loTempDt?.Dispose();
                    loTempDt = null;
                    return false;
                }


                // The columns come from the file itself. Every column read below must be present,
                // or the row access throws and is reported by the catch block.
                loDt.ReadXml(tcPayoutxmlfile);
                // Sorting by counter account and BO groups rows of the same pair next to each other.
                // The netting loop below depends on this, because it sums only an adjacent run.
                loDt.DefaultView.Sort = "COUNTER_ACCOUNT_NUMBER, COUNTER_BO";
                // ToTable returns a new table in the sorted order, and that table replaces loDt
                // for the rest of the method.
                loDt = loDt.DefaultView.ToTable();
                // The add-on object passed in by the caller is disposed here and cannot be used
                // after this call.
                loLdAddon?.Dispose();
                loLdAddon = null;

                string lcFullPath = string.Empty;
                // The folder and file name are joined by plain concatenation, so a supplied
                // tcFilepath must end with a path separator. Path.GetTempPath already returns one
                // that does.
                if (tcFilepath.Trim() == "")
                {
                    lcFullPath = Path.GetTempPath();
                }
                else
                {
                    lcFullPath = tcFilepath.Trim();
                }
#pragma warning disable CA1416 // Validate platform compatibility
                // "hh" is a 12-hour hour, so 2:05 AM and 2:05 PM both give "0205".
                // StreamWriter(path) overwrites an existing file, so a second run by the same user
                // for the same exchange and book type with the same stamp replaces the first file.
                lcFullPath = lcFullPath + "PAYOUTFILE_" + tcExchangecode.Trim() + "_" + tcBooktypecode.Trim() + "_" + loLdcommon.gcUserid.Trim() + "_" + DateTime.Now.ToString("yyyyMMddhhmm") + ".txt";
                loSWriter = new StreamWriter(lcFullPath);
#pragma warning restore CA1416 // Validate platform compatibility

                // These hold the account/BO pair that started the current run. llDpID keeps that
                // pair's dpmaster count, and the same value goes into every detail line of the
                // run.
                Int64 llPreviouscaccno = 0;
                string lcPreviouscboid = string.Empty;
                Int64 llDpID = 0;
                int llI = 0;
                for (llI = 0; llI <= loDt.Rows.Count - 1; llI++)
                {

                    // Flagged rows produce no output at all. The netting loop still steps over
                    // them inside a run.
                    if (Convert.ToInt32(loDt.Rows[llI]["BENEFIT_FLAG"]) == 0)
                    {
                        loTempDt.Clear();
                        Double ldNetqty = 0;
                        bool blNetqty = false;
                        //check the other combo previous row has netted qty, previous combo as this ones qty. if so skip these qty -- case when we have different destdp same isin
                        if (llPreviouscaccno != Convert.ToInt64(loDt.Rows[llI]["COUNTER_ACCOUNT_NUMBER"]) || lcPreviouscboid != Convert.ToString(loDt.Rows[llI]["COUNTER_BO"]) || Convert.ToInt64(loDt.Rows[llI]["COUNTER_ACCOUNT_NUMBER"]) == 0)
                        {
                            // A new run starts when the pair differs from the last recorded one,
                            // or whenever the account is 0, so rows with account 0 never share a
                            // run.
                            loSql = " select count(*) as lnCount, nvl(max(pDPTrxno), 0) as pDPTrxno from dpmaster where cltdpno = :cltdpno";
                            loLdcommon.moDataadapter?.Dispose();
                            loLdcommon.moDataadapter = new OracleDataAdapter(loSql, loLdcommon.gcConn);
                            loLdcommon.moDataadapter.SelectCommand.Parameters.Add("cltdpno", Convert.ToString(loDt.Rows[llI]["COUNTER_BO"]));
                            loLdcommon.moDataadapter.Fill(loTempDt);
                            // lnCount is the number of dpmaster rows whose cltdpno equals this
                            // row's COUNTER_BO.
                            llDpID =Convert.ToInt64(loTempDt.Rows[0]["lnCount"]);
                            llPreviouscaccno = Convert.ToInt64(loDt.Rows[llI]["COUNTER_ACCOUNT_NUMBER"]);
                            lcPreviouscboid = Convert.ToString(loDt.Rows[llI]["COUNTER_BO"]);
                            if (llPreviouscaccno == Convert.ToInt64(loDt.Rows[llI]["COUNTER_ACCOUNT_NUMBER"]))
                            {
                                if (lcPreviouscboid == Convert.ToString(loDt.Rows[llI]["COUNTER_BO"]))
                                {
                                    // Only a non-zero account is netted. With account 0 a row
                                    // keeps its own PAYOUT_DEST_QTY, so two such rows with 10 and
                                    // 20 give two netted lines, 10 and 20.
                                    if (Convert.ToInt64(loDt.Rows[llI]["COUNTER_ACCOUNT_NUMBER"]) != 0)
                                    {
                                        // Sums the unflagged PAYOUT_DEST_QTY forward while the account
                                        // and BO stay the same. For example, three adjacent rows for one
                                        // account with quantities 100, 50 and 25 give one netted
                                        // line of 175.
                                        for (int paloI = llI; paloI <= loDt.Rows.Count - 1; paloI++)
                                        {
                                            // Because of the sort, the first change of account or
                                            // BO ends the run. Flagged rows inside the run are
                                            // passed over without being added: 100 (flag 0), 40
                                            // (flag 1) and 25 (flag 0) net to 125.
                                            if (llPreviouscaccno != Convert.ToInt64(loDt.Rows[paloI]["COUNTER_ACCOUNT_NUMBER"]) || !(lcPreviouscboid == Convert.ToString(loDt.Rows[paloI]["COUNTER_BO"])))
                                            {
                                                break;
                                            }

                                            if (Convert.ToInt32(loDt.Rows[paloI]["BENEFIT_FLAG"]) == 0)
                                                ldNetqty = ldNetqty + Convert.ToDouble(loDt.Rows[paloI]["PAYOUT_DEST_QTY"]);
                                        }

                                        blNetqty = true;

                                    }
                                }
                            }
                            if (blNetqty == false)
                            {
                                ldNetqty = Convert.ToDouble(loDt.Rows[llI]["PAYOUT_DEST_QTY"]);
                            }
                            // Setting blNetqty here makes the run's first row write the netted
                            // line, whether it summed the run or kept its own quantity.
                            blNetqty = true;

                        }
                        else
                        {
                            // Later rows of a run come here and leave blNetqty false, so they
                            // write only a detail line and no netted line.
                            loSql = "select count(*) as lnCount from dpmaster where dpCode = ''";
                            loLdcommon.moDataadapter?.Dispose();
                            loLdcommon.moDataadapter = new OracleDataAdapter(loSql, loLdcommon.gcConn);
                            loLdcommon.moDataadapter.Fill(loTempDt);
                        }


                        DateTime lddate = DateTime.Now.Date;

                        // Outside direct upload, the date is parsed from the row's
                        // PAYOUT_DEST_PAYMENT_DATE text. Direct upload uses tdPayoutdate.
                        if (tlDirectupload==false)
                        {
                            lddate =Convert.ToDateTime( loDt.Rows[llI]["PAYOUT_DEST_PAYMENT_DATE"].ToString());
                        }
                        else
                        {
                            lddate = tdPayoutdate;
                        }
                        // The netted line has the dpmaster count and pDPTrxno, the date twice,
                        // ISIN, PAYOUT_DEST_DPID, BO, the summed quantity, the account, lcDpid
                        // twice, the pay type and AUTO_SETTLEMENT_NUMBER. It is the only line that
                        // carries ldNetqty.
                        if ((blNetqty))
                        {
                            loSWriter.WriteLine(Convert.ToString(loDt.Rows[llI]["PAYOUT_CDSL_AUTOIDNUM"]) + "," + Convert.ToString(loDt.Rows[llI]["PAYOUT_REF_NO"]) + "," + Convert.ToString(Convert.ToInt32(loDt.Rows[llI]["COMPANY_ID"])) + "," + Convert.ToString(Convert.ToInt32(loTempDt.Rows[0]["lnCount"])) + "," + Convert.ToString(Convert.ToInt32(loTempDt.Rows[0]["pDPTrxno"])) + "," + lddate.ToString("yyyyMMdd") + "," + (!tlDirectupload ? "" : "") + "," + Convert.ToString(loDt.Rows[llI]["PAYOUT_DEST_ISIN"]) + "," + Convert.ToString(loDt.Rows[llI]["PAYOUT_DEST_DPID"]) + "," + Convert.ToString(loDt.Rows[llI]["COUNTER_BO"]) + "," + Convert.ToString(ldNetqty) + "," + Convert.ToString(loDt.Rows[llI]["COUNTER_ACCOUNT_NUMBER"]) + "," + lddate.ToString("yyyyMMdd") + "," + lcDpid + "," + lcDpid + "," + Convert.ToString(lnPaytype) + "," + Convert.ToString(loDt.Rows[llI]["AUTO_SETTLEMENT_NUMBER"]) + "");
                        }
                        // loTempDt is refilled for every detail row, so the pDPTrxno in each
                        // detail line is read fresh for that row's BO.
                        loTempDt.Clear();
                        loSql = " select count(*) as lnCount, nvl(max(pDPTrxno), 0) as pDPTrxno from dpmaster where cltdpno = :cltdpno";
                        loLdcommon.moDataadapter?.Dispose();
                        loLdcommon.moDataadapter = new OracleDataAdapter(loSql, loLdcommon.gcConn);
                        loLdcommon.moDataadapter.SelectCommand.Parameters.Add("cltdpno", Convert.ToString(loDt.Rows[llI]["COUNTER_BO"]));
                        loLdcommon.moDataadapter.Fill(loTempDt);
                        string lccBo = string.Empty;
                        string lccAcc = string.Empty;
                        string lcDPy = string.Empty;
                        if (!tlDirectupload)
                        {
                            // Outside direct upload, the clearing BO, clearing account and
                            // DASABENEF are used when hold-always-clear is 1 or the status is one
                            // of the two listed texts. That requires IF_NO_PAYMNET_THEN_BENEQTY to
                            // be 0 and the source not to be DIRECTSETTLEEDBYEXCHANGE.
                            if ((tnHoldalwaysclear == 1 || (Convert.ToString(loDt.Rows[llI]["PAYOUT_DEST_STATUS"]) == "Available For Delivery" || Convert.ToString(loDt.Rows[llI]["PAYOUT_DEST_STATUS"]) == "Credited To Hold")) && Convert.ToDouble(loDt.Rows[llI]["IF_NO_PAYMNET_THEN_BENEQTY"]) == 0 && tcSource.Trim() != "DIRECTSETTLEEDBYEXCHANGE")
                            {
                                lccBo = Convert.ToString(loDt.Rows[llI]["CCLEARINGBO"]);
                                lccAcc = Convert.ToString(loDt.Rows[llI]["CCLEARINGACCOUNT"]);
                                lcDPy = Convert.ToString(loDt.Rows[llI]["DASABENEF"]);
                            }
                            else
                            {
                                // The other-DP BO, account and DASACLEARING are used only when
                                // both the BO and the account are non-empty. Convert.ToString
                                // turns DBNull into an empty string, so null columns count as
                                // empty.
                                if (!string.IsNullOrEmpty(Convert.ToString(loDt.Rows[llI]["COUNTER_BO_OTHERDP"])))
                                {
                                    if (!string.IsNullOrEmpty(Convert.ToString(loDt.Rows[llI]["COTHERDPACCOUNT"])))
                                    {
                                        lccBo = Convert.ToString(loDt.Rows[llI]["COUNTER_BO_OTHERDP"]);
                                        lccAcc = Convert.ToString(loDt.Rows[llI]["COTHERDPACCOUNT"]);
                                        lcDPy = Convert.ToString(loDt.Rows[llI]["DASACLEARING"]);
                                    }
                                    else
                                    {
                                        lccBo = Convert.ToString(loDt.Rows[llI]["CCLEARINGBO"]);
                                        lccAcc = Convert.ToString(loDt.Rows[llI]["CCLEARINGACCOUNT"]);
                                        lcDPy = Convert.ToString(loDt.Rows[llI]["DASABENEF"]);
                                    }
                                }
                                else
                                {
                                    lccBo = Convert.ToString(loDt.Rows[llI]["CCLEARINGBO"]);
                                    lccAcc = Convert.ToString(loDt.Rows[llI]["CCLEARINGACCOUNT"]);
                                    lcDPy = Convert.ToString(loDt.Rows[llI]["DASABENEF"]);
                                }
                            }
                        }
                        else
                        {
                            // Direct upload reverses the preference: the clearing fields win when
                            // both are non-empty, and otherwise the other-DP fields are used, even
                            // if they are empty.
                            if (!string.IsNullOrEmpty( Convert.ToString(loDt.Rows[llI]["CCLEARINGBO"])))
                            {
                                if (!string.IsNullOrEmpty(Convert.ToString(loDt.Rows[llI]["CCLEARINGACCOUNT"])))
                                {
                                    lccBo=Convert.ToString(loDt.Rows[llI]["CCLEARINGBO"]);
                                    lccAcc= Convert.ToString(loDt.Rows[llI]["CCLEARINGACCOUNT"]);
                                    lcDPy= Convert.ToString(loDt.Rows[llI]["DASABENEF"]);
                                }
                                else
                                {
                                    lccBo = Convert.ToString(loDt.Rows[llI]["COUNTER_BO_OTHERDP"]);
                                    lccAcc = Convert.ToString(loDt.Rows[llI]["COTHERDPACCOUNT"]);
                                    lcDPy = Convert.ToString(loDt.Rows[llI]["DASACLEARING"]);
                                }
                            }
                            else
                            {
                                lccBo = Convert.ToString(loDt.Rows[llI]["COUNTER_BO_OTHERDP"]);
                                lccAcc = Convert.ToString(loDt.Rows[llI]["COTHERDPACCOUNT"]);
                                lcDPy = Convert.ToString(loDt.Rows[llI]["DASACLEARING"]);
                            }
                        }
                        string lcfirmname = "";
                        // With no BO chosen, the firm-name field becomes " -" and the DP field
                        // falls back to the source's DP id.
                        if (string.IsNullOrEmpty(lccBo) )
                        {
                            lcfirmname = " -";
                            lcDPy = lcDpid;
                        }
                        // The detail line uses llDpID from the start of the run, this row's own
                        // unsummed PAYOUT_DEST_QTY and COUNTER_DPID, and the chosen account and
                        // BO. It always writes tdPayoutdate, whatever lddate was. BATCH_NO is
                        // filled only for direct upload, and the line ends with a trailing comma.
                        loSWriter.WriteLine(Convert.ToString(loDt.Rows[llI]["PAYOUT_CDSL_AUTOIDNUM"]) + "," + Convert.ToString(loDt.Rows[llI]["PAYOUT_REF_NO"]) + "," + Convert.ToString(Convert.ToInt32(loDt.Rows[llI]["COMPANY_ID"])) + "," + Convert.ToString(llDpID) + "," + Convert.ToString(Convert.ToInt32(loTempDt.Rows[0]["pDPTrxno"])) + "," + lddate.ToString("yyyyMMdd") + "," + (!tlDirectupload ? "" : "") + "," + Convert.ToString(loDt.Rows[llI]["PAYOUT_DEST_ISIN"]) + "," + Convert.ToString(loDt.Rows[llI]["COUNTER_DPID"]) + "," + Convert.ToString(loDt.Rows[llI]["COUNTER_BO"]) + "," + Convert.ToString(loDt.Rows[llI]["PAYOUT_DEST_QTY"]) + "," + lccAcc + "," + lccBo + "," + lcfirmname + "," + tdPayoutdate.ToString("yyyyMMdd") + "," + lcDpid + "," + lcDPy + "," + Convert.ToString(loDt.Rows[llI]["PAYOUT_EXCM_BROKERID"]) + "," + Convert.ToString(lnPaytype) + "," + Convert.ToString(loDt.Rows[llI]["DISPUTEID"]) + "," + Convert.ToString(loDt.Rows[llI]["PAYOUT_REMARKS"]) + "," + (tlDirectupload ? Convert.ToString(loDt.Rows[llI]["BATCH_NO"]) : "") + ",");
                    }
                }

                // The writer is closed before the copy so that all buffered lines are on disk when
                // the file is sent.
                if (loSWriter != null)
                {
                    loSWriter.Close();
                }

                // If the copy fails the method returns false. The cleanup matches the other early
                // exits.
                if (!CopyFiletoServer(lcFullPath, loLdcommon, 0, ""))
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    loSWriter?.Dispose();
                    loSWriter = null;
                    loDt?.Dispose();
                    loDt = null;
                    loSetDt?.Dispose();
                    loSetDt = null;
                    loTempDt?.Dispose();
                    loTempDt = null;
                    return false;
                }

                // The count is taken from every row read from the file, flagged rows included, not
                // from the number of lines written.
                loLdcommon.gcErrormessage = "Sent Payout to the CDSL Server For " +loDt.Rows.Count;

                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }

                loSWriter?.Dispose();
                loSWriter = null;
                loDt?.Rows?.Clear();
                loDt?.Dispose();
                loDt = null;
                loSetDt?.Dispose();
                loSetDt = null;
                loTempDt?.Dispose();
                loTempDt = null;
                return true;
            }
            catch (Exception loE)
            {
                int lnline = 0;
                // The line number is taken from the digits after the first "line " in the stack
                // trace.
                if (System.Text.RegularExpressions.Regex.IsMatch(loE.StackTrace, "line"))
                {
                    // Index must be greater than 0, so a trace that starts with "line" leaves the
                    // number at 0.
                    if (System.Text.RegularExpressions.Regex.Match(loE.StackTrace, "line").Index > 0)
                    {
                        lnline = Convert.ToInt32(System.Text.RegularExpressions.Regex.Match(loE.StackTrace.Substring(loE.StackTrace.IndexOf("line", 0) + 5), "^[0-9]+").Value);
                    }
                }

                // The message combines the exception text and the method name. The log entry also
                // records loSql, the last query built, which is empty if the failure came before
                // any query.
                loLdcommon.gcErrormessage = "Error: " + loE.Message + System.Environment.NewLine + "Program : " + MethodBase.GetCurrentMethod().Name + " Line Number : " + lnline.ToString();
                loLdcommon.WriteToErrorLog(MethodBase.GetCurrentMethod().Name, loE.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, loSql);
                // Closing the writer here flushes whatever lines were already written to the
                // partial file.
                if (loSWriter != null)
                {
                    loSWriter.Close();
                }
                loSWriter?.Dispose();
                loSWriter = null;
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return false;
            }
            finally
            {
                // This runs after every return inside the try, success included. The caller's
                // loLdcommon is left with moDataadapter and gcConn set to null, so a further call
                // needs a new, opened connection.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }
        }
    }
}
