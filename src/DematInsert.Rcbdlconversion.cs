/*
 * Turns an RCBDL holdings file, either fixed-width or comma-separated, into a comma-separated
 * allocation file, and returns every parsed input row. The method first checks the process, the
 * open connection, the input file and the settlement. It then loads a company table keyed by
 * data_split and the ISIN master. Each input line becomes a row in a table whose layout comes from
 * a query that returns no rows. Rows for the chosen depository with a non-zero quantity are
 * matched through their ISIN's data_split to a company and copied into an output table. That table
 * is written to disk only when every ISIN was found. Status passes back through
 * loLdcommon.gcErrormessage, and loLdcommon.gcConn is closed and then disposed once control has
 * entered the try block.
 */
using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;
using Oracle.ManagedDataAccess.Client;
using LdAddon;
using Ldmasters;

namespace DematInsertion
{
   public partial class DematInsert: BLL.BllDisposable
   {
        /// <summary>
        /// Returns the table of parsed input rows, with notes collected in td_intusefield, and sets
        /// tcFiletoimport to the path of the written file. On any failure it returns null, leaves
        /// tcFiletoimport null and puts the reason in loLdcommon.gcErrormessage. The caller must
        /// pass an already open loLdcommon.gcConn.
        /// </summary>
        public DataTable Rcbdlconversion(int tnDatasessionid, string tcExchangecode, string tcBooktypecode, int tnSettlement,
                 Ldcommon.ldclasslibrary loLdcommon, string tcRcbdlfile, DateTime tdTransactiondate,
                 string tcFilepath, string tcBackend, string tcBooktype, string tcDepository,
                 string tcExchangeOperation, out string tcFiletoimport, int tnDirectpayoutallocation,
                 string tcNsdlbooktype, string tcCdslbooktype, LdAddon.ldclasslibrary loLdAddon,
                 Ldmasters.ldclasslibrary loLdmasters, DateTime tdPayoutdate, int tnCommonFormat)
        {
            tcFiletoimport = null;
            // Only a 32-bit process running on a 64-bit OS is rejected here. On a 32-bit OS the
            // whole check is skipped.
            if (Environment.Is64BitOperatingSystem == true)
            {
                if (Environment.Is64BitProcess == false)
                {
                    loLdcommon.gcErrormessage =
                        "3106: ^ 32-bit OS detected, Action cannot be completed, please contact Support." + "\r\n" +
                        "7107: For assistance, please contact Support on 555-0100.";
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) loLdcommon.gcConn.Close();
                    // This return comes before the try block, so the finally block does not run
                    // and gcConn is closed but not disposed.
                    return null;
                }
            }

            // The method never opens the connection itself. It only reports that the connection is
            // not open and returns before the try block, leaving gcConn untouched.
            if (loLdcommon.gcConn.State != System.Data.ConnectionState.Open)
            {
                loLdcommon.gcErrormessage = ("4801: ^ Data connection could not be opened." + "\r\n" +
                    "8802: Please close any programs using the same desktop or portable folder " + "\r\n" +
                    "9803: and try again. If the problem persists, please contact Support.");
                return null;
            }

            StreamWriter loFile = null;
            StreamReader loAsciicotrfile = null;
            string lcSqlCommand = string.Empty;
            int lnDp_srcidInner = 0;
            DataTable loSettlementmasterdata;
            string lcRcbdlpath;
            DataTable loBsedepmlRdata;
            DataTable loBsedepmlWdata;
            DataTable loIsinmasterdata;
            DataTable loDuptable;
            string lcFileToWrite;
            bool llOverAllocationFound = false;
            int i;
            DataTable result;

            try
            {
                // From here on, every return inside the try block also passes through the finally
                // block, which disposes gcConn and sets it to null.
                if (string.IsNullOrEmpty(tcRcbdlfile))
                {
                    loLdcommon.gcErrormessage = "14205: 7The desktop location of RCBDL file is not setup in system for data to be imported, setup the correct folder path or select the correct RCBDL file for import";
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) loLdcommon.gcConn.Close();
                    if (loFile != null) loFile.Dispose();
                    if (loAsciicotrfile != null) loAsciicotrfile.Dispose();
                    return null;
                }

                if (File.Exists(tcRcbdlfile) == false)
                {
                    loLdcommon.gcErrormessage = ("14304: 7The desktop location of RCBDL file is not present at " + tcRcbdlfile + " setup the correct file path or select the correct RCBDL file");
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) loLdcommon.gcConn.Close();
                    if (loFile != null) loFile.Dispose();
                    if (loAsciicotrfile != null) loAsciicotrfile.Dispose();
                    return null;
                }

                lnDp_srcidInner = 5;
                loSettlementmasterdata = new DataTable();
                loSettlementmasterdata = loLdAddon.getSettlementmaster(tnDatasessionid, lnDp_srcidInner, tcExchangecode,
                    tcBooktypecode, tnSettlement, DateTime.Now, loLdcommon);

                // The library calls report success by starting gcErrormessage with "OK". Any other
                // prefix means the callee has already set the error text.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) loLdcommon.gcConn.Close();
                    if (loFile != null) loFile.Dispose();
                    if (loAsciicotrfile != null) loAsciicotrfile.Dispose();
                    if (loSettlementmasterdata != null) { loSettlementmasterdata.Rows.Clear(); loSettlementmasterdata.Dispose(); loSettlementmasterdata = null; }
                    return null;
                }

                if (loSettlementmasterdata.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = ("14163: 7The settlement number supplied is not available for the setup exchange and booktype or it is closed for any update or import operations");
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) loLdcommon.gcConn.Close();
                    if (loFile != null) loFile.Dispose();
                    if (loAsciicotrfile != null) loAsciicotrfile.Dispose();
                    if (loSettlementmasterdata != null) { loSettlementmasterdata.Rows.Clear(); loSettlementmasterdata.Dispose(); loSettlementmasterdata = null; }
                    return null;
                }

                // An empty or whitespace-only tcFilepath sends the output file to the user's temp
                // folder.
                lcRcbdlpath = "";
                if (tcFilepath.Trim() == "")
                {
                    lcRcbdlpath = Path.GetTempPath();
                }
                else
                {
                    lcRcbdlpath = tcFilepath.Trim();
                }

                if (Directory.Exists(lcRcbdlpath) == false)
                {
                    // When the folder cannot be created, the method returns null without setting a
                    // message of its own here.
                    if (loLdcommon.Createdirectory(lcRcbdlpath) == false)
                    {
                        if (loFile != null) loFile.Dispose();
                        if (loAsciicotrfile != null) loAsciicotrfile.Dispose();
                        if (loSettlementmasterdata != null) { loSettlementmasterdata.Rows.Clear(); loSettlementmasterdata.Dispose(); loSettlementmasterdata = null; }
                        return null;
                    }
                }

                loBsedepmlRdata = new DataTable();
                // The rows of this table are looked up later by data_split. A row found there is
                // what lets an input row be allocated.
                loBsedepmlRdata = loLdcommon.CompanyForExchange_Booktype(tcExchangecode, tcBooktypecode, 0, "%", 1, 1, "%", 17);
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) loLdcommon.gcConn.Close();
                    if (loFile != null) loFile.Dispose();
                    if (loAsciicotrfile != null) loAsciicotrfile.Dispose();
                    if (loSettlementmasterdata != null) { loSettlementmasterdata.Rows.Clear(); loSettlementmasterdata.Dispose(); loSettlementmasterdata = null; }
                    if (loBsedepmlRdata != null) { loBsedepmlRdata.Rows.Clear(); loBsedepmlRdata.Dispose(); loBsedepmlRdata = null; }
                    return null;
                }

                // Rows.Find at the allocation step needs this primary key. Duplicate or null
                // data_split values in the loaded rows would make this assignment throw, and the
                // catch block would handle it.
                loBsedepmlRdata.PrimaryKey = new DataColumn[] { loBsedepmlRdata.Columns["data_split"] };

                lcSqlCommand = "";
                // The query uses "where 1 = 0", so Fill returns no rows, only the column layout.
                // Constant aliases such as '' as td_isin-side fields give string columns that the
                // parser fills in.
                lcSqlCommand = "select dp_hold, dp_acc, td_refno, hold_qty, net_qty, td_effdate," +
                    " request_dt, tran_type, td_bdptimestamp, td_refno as orgidx";
                lcSqlCommand = lcSqlCommand + ", td_cdate, td_by, '' as td_gdate, '' as td_remarks, '' as td_modeofholding" +
                    ", '' as td_dphold, '' as td_dpacc, '' as td_dpaccname, '' as td_dptaxstatus," +
                    " coalesce(td_demataccount, '') as td_demataccount, '' as td_serialno, td_isin, '' as data_split, td_qty, '' as td_intusefield" +
                    " from depository_transfer_d1 where 1 = 0";

                // The adapter is stored on the shared loLdcommon object. The duplicate-table query
                // below replaces it, and the finally block disposes whichever adapter is held at
                // exit.
                loLdcommon.moDataadapter = new OracleDataAdapter(lcSqlCommand, loLdcommon.gcConn);

                loBsedepmlWdata = new DataTable();
                loLdcommon.moDataadapter.Fill(loBsedepmlWdata);

                // Each ISIN master row carries a data_split value. This is how an input ISIN is
                // mapped to a company in loBsedepmlRdata.
                loIsinmasterdata = loLdmasters.getIsinmaster(1, 1, "%", "", "", tcBackend, 1, loLdcommon);
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) loLdcommon.gcConn.Close();
                    if (loFile != null) loFile.Dispose();
                    if (loAsciicotrfile != null) loAsciicotrfile.Dispose();
                    if (loIsinmasterdata != null) { loIsinmasterdata.Rows.Clear(); loIsinmasterdata.Dispose(); loIsinmasterdata = null; }
                    if (loSettlementmasterdata != null) { loSettlementmasterdata.Rows.Clear(); loSettlementmasterdata.Dispose(); loSettlementmasterdata = null; }
                    if (loBsedepmlRdata != null) { loBsedepmlRdata.Rows.Clear(); loBsedepmlRdata.Dispose(); loBsedepmlRdata = null; }
                    return null;
                }

                // This is the empty layout for the rows that will be written to the output file,
                // with td_orgidx holding the index of the input row they came from.
                loDuptable = new DataTable();
                lcSqlCommand = "";
                lcSqlCommand = lcSqlCommand + "select 0 as td_orgidx, '' as tw_exchcode, '' as tw_companycode, 0 as tw_sett_no," +
                    " td_isin, td_refno, td_bdptimestamp, td_qty, '' as td_gdate, '' as td_remarks, '' as td_modeofholding," +
                    " hold_qty, tran_type";
                lcSqlCommand = lcSqlCommand + ", coalesce(td_demataccount, '') as td_demataccount from depository_transfer_d1 where 1 = 0";

                loLdcommon.moDataadapter = new OracleDataAdapter(lcSqlCommand, loLdcommon.gcConn);
                int lnRecords = loLdcommon.moDataadapter.Fill(loDuptable);

                // The output name joins depository, exchange, booktype, user id and settlement
                // with underscores, for example nsdl_bse_CM_u1_2300.txt. StreamWriter overwrites
                // any file already at that path.
                lcFileToWrite = lcRcbdlpath + "\\" + tcDepository.Trim() + "_" + tcExchangecode.Trim() + "_" + tcBooktypecode.Trim() + "_" + loLdcommon.gcUserid.Trim() + "_" + tnSettlement.ToString().Trim() + ".txt";

                loFile = new StreamWriter(lcFileToWrite);
                string lcLine = string.Empty;
                loAsciicotrfile = File.OpenText(tcRcbdlfile);

                // The comma-separated format has a header line, which is read and discarded here.
                // The fixed-width format has none.
                if (tnCommonFormat == 1) { loAsciicotrfile.ReadLine(); }

                // Every line read adds one row to loBsedepmlWdata, including lines the
                // comma-separated branch does not recognise.
                while (loAsciicotrfile.Peek() != -1)
                {
                    System.Data.DataRow dr = loBsedepmlWdata.NewRow();
                    if (tnCommonFormat == 0)
                    {
                        string loInprecord = loAsciicotrfile.ReadLine();
                        // The fixed-width layout is serial 0-6, ISIN 7-18, data_split 19-59,
                        // quantity 60-71, two characters from 72, four from 74, a 30-character
                        // name from 78 and a 16-character demat account from 108. A line shorter
                        // than 124 characters makes Substring throw, and the catch block handles
                        // it.
                        dr["td_serialno"] = loInprecord.Substring(0, 7);
                        dr["td_isin"] = loInprecord.Substring(7, 12);
                        dr["data_split"] = loInprecord.Substring(19, 41);
                        double lnQuantity;
                        // The 12-character quantity field must parse as a double, for example
                        // "000000150.00" gives 150. Otherwise the quantity is set to 0 with a
                        // note, and the zero quantity keeps the row out of allocation.
                        bool llIsNumeric = Double.TryParse(loInprecord.Substring(60, 12), out lnQuantity);
                        if (llIsNumeric == true)
                        {
                            dr["td_qty"] = System.Convert.ToDouble(loInprecord.Substring(60, 12));
                            dr["td_intusefield"] = "";
                        }
                        else
                        {
                            dr["td_qty"] = 0;
                            dr["td_intusefield"] = "Conversion : area excluded";
                        }

                        dr["td_dpacc"] = loInprecord.Substring(72, 2);
                        dr["td_dphold"] = loInprecord.Substring(74, 4);
                        dr["td_dpaccname"] = loInprecord.Substring(78, 30);
                        dr["td_demataccount"] = loInprecord.Substring(108, 16);
                    }
                    else
                    {
                        // The comma-separated format needs at least 17 fields. Only lines with
                        // "PKT" in field 15 and "BSDL" in field 14 are filled in. Other lines are
                        // still added below with their fields unset.
                        string[] loArrayLine = loAsciicotrfile.ReadLine().Split(',');
                        if (Convert.ToString(loArrayLine[15]) == "PKT")
                        {
                            if (Convert.ToString(loArrayLine[14]) == "BSDL")
                            {
                                dr["td_serialno"] = loArrayLine[10];
                                dr["td_isin"] = loArrayLine[7];
                                dr["data_split"] = "";
                                // Field 16 goes into td_qty as text, so the DataTable must be able
                                // to convert it to the column's type.
                                dr["td_qty"] = loArrayLine[16];
                                dr["td_dpacc"] = "";
                                // The depository code is stored in td_dphold here, so
                                // comma-separated rows pass the depository test in the allocation
                                // loop.
                                dr["td_dphold"] = tcDepository;
                                dr["td_dpaccname"] = "";
                                dr["td_demataccount"] = "";
                            }
                        }
                    }

                    loBsedepmlWdata.Rows.Add(dr);
                }

                llOverAllocationFound = false;
                i = 1;
                // i starts at 1 and grows once per input row, whether or not the row qualifies, so
                // i always equals j + 1.
                for (int j = 0; j <= loBsedepmlWdata.Rows.Count - 1; j++)
                {
                    // A row qualifies when td_dphold equals tcDepository and either
                    // tnDirectpayoutallocation is 0, or it is 1 and the demat account is blank.
                    // With any other value of tnDirectpayoutallocation, no row qualifies.
                    if ((Convert.ToString(loBsedepmlWdata.Rows[j]["td_dphold"]) == tcDepository && tnDirectpayoutallocation == 0) ||
                        (Convert.ToString(loBsedepmlWdata.Rows[j]["td_dphold"]) == tcDepository && tnDirectpayoutallocation == 1 &&
                        string.IsNullOrWhiteSpace(Convert.ToString(loBsedepmlWdata.Rows[j]["td_demataccount"])) == true))
                    {
                        if (Convert.ToDouble(loBsedepmlWdata.Rows[j]["td_qty"]) != 0)
                        {
                            // Single quotes in the ISIN are doubled so the value stays a literal
                            // inside the DataTable.Select filter. Only the first matching master
                            // row is used.
                            DataRow[] foundrows = loIsinmasterdata.Select("td_isin = '" + loBsedepmlWdata.Rows[j]["td_isin"]?.ToString().Replace("'", "''") + "'");
                            if (foundrows.Length > 0)
                            {
                                if (loBsedepmlRdata.Rows.Find(new object[] { foundrows[0]["data_split"] }) != null)
                                {
                                    // An output row is created only when the ISIN's data_split
                                    // names a company present in loBsedepmlRdata.
                                    System.Data.DataRow dr = loDuptable.NewRow();
                                    dr["td_orgidx"] = j;
                                    dr["tw_exchcode"] = "bse";
                                    // When tcDepository is "cdsl" the company code is
                                    // tcNsdlbooktype. For any other depository it is
                                    // tcCdslbooktype.
                                    dr["tw_companycode"] = (tcDepository == "cdsl" ? tcNsdlbooktype : tcCdslbooktype);
                                    dr["tw_sett_no"] = tnSettlement;
                                    dr["td_isin"] = loBsedepmlWdata.Rows[j]["td_isin"];
                                    // The reference number is the settlement number plus the
                                    // running row counter, shown as text. For example, settlement
                                    // 2300 and the third input row (j = 2, i = 3) give "2303".
                                    dr["td_refno"] = (i + tnSettlement).ToString();
                                    dr["td_bdptimestamp"] = tdTransactiondate;
                                    dr["td_qty"] = loBsedepmlWdata.Rows[j]["td_qty"];
                                    dr["td_gdate"] = "";
                                    dr["td_remarks"] = "";
                                    dr["td_modeofholding"] = "";
                                    dr["hold_qty"] = 0;
                                    dr["tran_type"] = 0;
                                    dr["td_demataccount"] = "";
                                    loDuptable.Rows.Add(dr);
                                }
                                else
                                {
                                    // A data_split with no matching company only adds a note to
                                    // the row. It does not set llOverAllocationFound, so the other
                                    // output rows are still written.
                                    loBsedepmlWdata.Rows[j]["td_intusefield"] = Convert.ToString(loBsedepmlWdata.Rows[j]["td_intusefield"]).Trim() + " : Allocation failed : ";
                                }
                            }
                            else
                            {
                                loBsedepmlWdata.Rows[j]["td_intusefield"] = Convert.ToString(loBsedepmlWdata.Rows[j]["td_intusefield"]).Trim() + " : ISIN not available";
                                // A single ISIN missing from the master stops every output row
                                // from being written. The empty file is still created and its path
                                // is still returned.
                                llOverAllocationFound = true;
                            }
                        }
                    }

                    i = i + 1;
                }

                if (llOverAllocationFound == false)
                {
                    for (int j = 0; j <= loDuptable.Rows.Count - 1; j++)
                    {
                        // Each output line has 14 comma-separated fields and ends with a trailing
                        // comma. The seventh field is tdPayoutdate in yyyy-MM-dd form;
                        // tdTransactiondate, held in td_bdptimestamp, is not written.
                        loFile.WriteLine(loDuptable.Rows[j]["td_orgidx"]?.ToString() + ","
                             + loDuptable.Rows[j]["tw_exchcode"]?.ToString() + ","
                             + loDuptable.Rows[j]["tw_companycode"]?.ToString() + ","
                             + loDuptable.Rows[j]["tw_sett_no"]?.ToString() + ","
                             + loDuptable.Rows[j]["td_isin"]?.ToString() + ","
                             + loDuptable.Rows[j]["td_refno"]?.ToString() + ","
                             + tdPayoutdate.ToString("yyyy-MM-dd") + ","
                             + Convert.ToDouble(loDuptable.Rows[j]["td_qty"]).ToString() + ","
                             + loDuptable.Rows[j]["td_gdate"]?.ToString() + ","
                             + loDuptable.Rows[j]["td_remarks"]?.ToString() + ","
                             + loDuptable.Rows[j]["td_modeofholding"]?.ToString() + ","
                             + loDuptable.Rows[j]["hold_qty"]?.ToString() + ","
                             + loDuptable.Rows[j]["tran_type"]?.ToString() + ","
                             + loDuptable.Rows[j]["td_demataccount"]?.ToString() + ",");
                    }
                }

                // Closing the writer flushes its buffer, so the file on disk is complete before
                // its path goes back through tcFiletoimport.
                if (loFile != null) loFile.Close();
                if (loAsciicotrfile != null) loAsciicotrfile.Close();

                tcFiletoimport = lcFileToWrite;

                // The count includes every input row read, including excluded and unmatched ones,
                // not only the lines written to the file.
                loLdcommon.gcErrormessage = "1521: 7Data file generated/imported succesfully.  No of records: " + loBsedepmlWdata.Rows.Count.ToString();

                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) loLdcommon.gcConn.Close();
                if (loFile != null) loFile.Dispose();
                if (loAsciicotrfile != null) loAsciicotrfile.Dispose();
                // Every working table except loBsedepmlWdata is cleared and disposed. That table
                // is handed to the caller.
                if (loDuptable != null) { loDuptable.Rows.Clear(); loDuptable.Dispose(); loDuptable = null; }
                if (loIsinmasterdata != null) { loIsinmasterdata.Rows.Clear(); loIsinmasterdata.Dispose(); loIsinmasterdata = null; }
                if (loSettlementmasterdata != null) { loSettlementmasterdata.Rows.Clear(); loSettlementmasterdata.Dispose(); loSettlementmasterdata = null; }
                if (loBsedepmlRdata != null) { loBsedepmlRdata.Rows.Clear(); loBsedepmlRdata.Dispose(); loBsedepmlRdata = null; }
                return loBsedepmlWdata;
            }
            catch (System.Exception ex)
            {
                int lnLineNumber = 0;
                if (Regex.IsMatch(ex.StackTrace, @":line \d+"))
                {
                    if (Regex.Match(ex.StackTrace, @":line \d+").Index > 0)
                    {
                        lnLineNumber = Convert.ToInt32(Regex.Match(ex.StackTrace.Substring(ex.StackTrace.IndexOf(":line", 0) + 6), "^[0-9]+").Value);
                    }
                }
                
                loLdcommon.gcErrormessage = "2701: ^ System error encountered : " + ex.Message + Environment.NewLine + " Module : " + System.Reflection.MethodBase.GetCurrentMethod().Name + " @ Line : " + lnLineNumber.ToString();
                // The SQL text last held in lcSqlCommand is logged with the error, which is either
                // schema query or an empty string if the failure came before either was built.
                loLdcommon.WriteToErrorLog(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, lcSqlCommand);
                if (loFile != null) loFile.Close();
                if (loAsciicotrfile != null) loAsciicotrfile.Close();
                if (loFile != null) loFile.Dispose();
                if (loAsciicotrfile != null) loAsciicotrfile.Dispose();

                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) loLdcommon.gcConn.Close();
                tcFiletoimport = null;
                // result is assigned only here, so the return after the finally block always gives
                // null.
                result = null;
            }
            finally
            {
                // This runs on every exit from the try block, including the successful return.
                // Afterwards loLdcommon.gcConn is null, and callers must assign and open a new
                // connection before calling again.
                loLdcommon.moDataadapter?.Dispose(); loLdcommon.moDataadapter = null;
                loLdcommon.gcConn.Dispose(); loLdcommon.gcConn = null;
            }

            // Only the exception path reaches this point, because the success path and each early
            // failure return from inside the try block.
            return result;
        }
    }
}
