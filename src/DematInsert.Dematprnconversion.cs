/*
 * Converts a comma-separated PRN file into two tilde-delimited instruction files, one for CDSL and
 * one for NSDL, and returns the parsed lines with per-line validation messages. After checking the
 * process, connection and inputs, it loads the settlement and ISIN masters and runs two Oracle
 * queries whose tables receive new rows. Kept PRN lines become rows of the first table; those that
 * pass checks and have a maintained ISIN become rows of the second, which are written out by
 * status. Results and errors travel through the shared gcErrormessage field, and the shared
 * connection is disposed on every path through the try block.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Data.OleDb;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;


using Oracle.ManagedDataAccess.Client;

namespace DematInsertion
{
    public partial class DematInsert : BLL.BllDisposable
    {
        /// <summary>
        /// Returns the converted-text table on success and null on failure, with gcErrormessage
        /// either set here or left as a called routine set it. The two out parameters receive the
        /// full paths of the written files only on success. The caller must pass an open connection
        /// in loLdcommon.gcConn; once the first two checks pass, that connection is disposed and
        /// the field set to null before returning, so a new connection is needed before the next
        /// call.
        /// </summary>
        public DataTable dematprnconversion(int tnDatasessionid, string tcExchangecode, string tcBooktypecode, int tnSettlement, Ldcommon.ldclasslibrary loLdcommon, string tcPrnfile, DateTime tdTransactiondate, string tcFilepath, string tcBackend, string tcBooktype, string tcExchangeOperation, out string tcCdslFiletoimport, out string tcNsdlFiletoImport, int tnDirectpayoutallocation,string tcNsdlbooktype,string tcCdslbooktype,string tcFiletype, LdAddon.ldclasslibrary loLdAddon, Ldmasters.ldclasslibrary loLdmasters, DateTime tdPayoutdate)
        {
            // Both out values are cleared first so every early return leaves them null.
            tcCdslFiletoimport = null;
            tcNsdlFiletoImport = null;
            // On a 64-bit OS only a 64-bit process may continue; on a 32-bit OS the check is
            // skipped. This return and the next one happen before the try block, so the finally
            // block does not dispose the connection for them; this branch only closes it.
            if (Environment.Is64BitOperatingSystem == true)
            {
                if (Environment.Is64BitProcess == false)
                {
                    loLdcommon.gcErrormessage = "1013 : Application Cannot Be Started In 64 Bit Mode Since Oracle Client Is 32 Bit Converted To 64 Bit";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }
            }
            // A connection that is not open is reported without closing or disposing anything.
            if (loLdcommon.gcConn.State != ConnectionState.Open)
            {
                loLdcommon.gcErrormessage = "122 : Connection Not Open";
                return null;
            }

            // The writers and reader are declared outside the try so the catch block can close
            // whichever of them had been opened before an exception.
            StreamWriter cdslstreamwriter = null;
            StreamWriter nsdlstreamwriter = null;
            StreamReader myfile = null;
            // lcSqlstatement holds the last query built and is passed to the error log from the
            // catch block, so an exception reports whichever statement was set most recently.
            string lcSqlstatement = string.Empty;
            // This table's columns come from the first query below; the file's lines are appended
            // to it, and it is the method's return value.
            DataTable lodatatableconvertedtext = new DataTable();
            try
            {
                // Input checks run in this order: PRN path given, operation code 33 or 13, file
                // exists. The first that fails sets its message and returns null, and the finally
                // block then disposes the connection.
                if (string.IsNullOrEmpty(tcPrnfile))
                {
                    loLdcommon.gcErrormessage = "16340 : Please Select PRN File";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    if (cdslstreamwriter != null)
                    {
                        cdslstreamwriter.Dispose();
                    }
                    if (nsdlstreamwriter != null)
                    {
                        nsdlstreamwriter.Dispose();
                    }
                    if (myfile != null)
                    {
                        myfile.Dispose();
                    }
                    lodatatableconvertedtext.Dispose();
                    return null;
                }
                // The operation code is trimmed before comparison, so padded values still pass; a
                // null value throws and ends in the catch block.
                if (tcExchangeOperation.Trim() != "33" && tcExchangeOperation.Trim() != "13")
                {
                    loLdcommon.gcErrormessage = "16443 : Please Check Radiobutton For Nsdl Or Cdsl";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    if (cdslstreamwriter != null)
                    {
                        cdslstreamwriter.Dispose();
                    }
                    if (nsdlstreamwriter != null)
                    {
                        nsdlstreamwriter.Dispose();
                    }
                    if (myfile != null)
                    {
                        myfile.Dispose();
                    }
                    lodatatableconvertedtext.Dispose();
                    return null;
                }
                // File.Exists also returns false for a directory path or a path the process cannot
                // read, so those cases get the same message.
                if (File.Exists(tcPrnfile) == false)
                {
                    loLdcommon.gcErrormessage = "16577 : File " + tcPrnfile + " Does Not Exists";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    if (cdslstreamwriter != null)
                    {
                        cdslstreamwriter.Dispose();
                    }
                    if (nsdlstreamwriter != null)
                    {
                        nsdlstreamwriter.Dispose();
                    }
                    if (myfile != null)
                    {
                        myfile.Dispose();
                    }
                    lodatatableconvertedtext.Dispose();
                    return null;
                }

                // The settlement lookup only has to succeed and return at least one row; none of
                // its columns are read later.
                int lnCommode = 5;
                DataTable lodtsettlementmaster = new DataTable();
                lodtsettlementmaster = loLdAddon.getSettlementmaster(tnDatasessionid, lnCommode, tcExchangecode, tcBooktypecode, tnSettlement,DateTime.Now,loLdcommon);
                // A two-character "OK" prefix on the shared error message is the success signal
                // from the called routine. A message shorter than two characters makes Substring
                // throw.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    if (cdslstreamwriter != null)
                    {
                        cdslstreamwriter.Dispose();
                    }
                    if (nsdlstreamwriter != null)
                    {
                        nsdlstreamwriter.Dispose();
                    }
                    if (myfile != null)
                    {
                        myfile.Dispose();
                    }
                    // Null-conditional calls let this clean-up run even if the lookup returned no
                    // table.
                    lodtsettlementmaster?.Rows?.Clear();
                    lodtsettlementmaster?.Dispose();
                    lodtsettlementmaster = null;
                    lodatatableconvertedtext.Dispose();
                    return null;
                }
                // An OK result with zero rows is still treated as a failure.
                if (lodtsettlementmaster.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "1018 : Settlement Not Found";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    if (cdslstreamwriter != null)
                    {
                        cdslstreamwriter.Dispose();
                    }
                    if (nsdlstreamwriter != null)
                    {
                        nsdlstreamwriter.Dispose();
                    }
                    if (myfile != null)
                    {
                        myfile.Dispose();
                    }
                    lodtsettlementmaster.Rows.Clear();
                    lodtsettlementmaster.Dispose();
                    lodtsettlementmaster = null;
                    lodatatableconvertedtext.Dispose();
                    return null;
                }
                #region File Location Creation
                string lcpath = string.Empty;
                // An empty or all-blank tcFilepath sends the output files to the current user's
                // temp folder; a null tcFilepath throws and is caught.
                if (tcFilepath.Trim() == "")
                {
                    lcpath = Path.GetTempPath();
                }
                else
                {
                    lcpath = tcFilepath.Trim();
                }
                // When Createdirectory fails, null is returned without setting a message here,
                // leaving gcErrormessage as that call set it; the finally block still disposes the
                // connection.
                if (Directory.Exists(lcpath) == false)
                {
                    if (loLdcommon.Createdirectory(lcpath) == false)
                    {
                        if (cdslstreamwriter != null)
                        {
                            cdslstreamwriter.Dispose();
                        }
                        if (nsdlstreamwriter != null)
                        {
                            nsdlstreamwriter.Dispose();
                        }
                        if (myfile != null)
                        {
                            myfile.Dispose();
                        }
                        lodtsettlementmaster.Rows.Clear();
                        lodtsettlementmaster.Dispose();
                        lodtsettlementmaster = null;
                        lodatatableconvertedtext.Dispose();
                        return null;
                    }
                }
                #endregion
                #region Sql Statement
                lcSqlstatement = string.Empty;
                // The string literals aliased as y, message, bankname, craefno, DM_qty,
                // craechargerate and lineno add columns that the rows built from the file are
                // stored in.
                lcSqlstatement = "SELECT";
                lcSqlstatement += " '00' AS y,";
                lcSqlstatement += " a.accountnumber||a.accountnumbersuffix AS accountnumber,";
                // Scrip code, settlement, PRTFS number, branch and RE quantity are read from the
                // XML held in SCRIP_DETAILS; header rows with no matching detail row get nulls
                // there because of the outer join.
                lcSqlstatement += " EXTRACTVALUE(b.SCRIP_DETAILS,'//PRTFS_Data/SCRIP_CD') AS scripcode,";
                lcSqlstatement += " EXTRACTVALUE(b.SCRIP_DETAILS,'//PRTFS_Data/SETTMNT_ID') AS settlement,";
                lcSqlstatement += " EXTRACTVALUE(b.SCRIP_DETAILS,'//PRTFS_Data/PRTFS_NO10:PRTFS_No') AS prtfsnumber,";
                lcSqlstatement += " EXTRACTVALUE(b.SCRIP_DETAILS,'//PRTFS_Data/PRTFS_NO10:Branch_Id') AS branchcode,";

                lcSqlstatement += " EXTRACTVALUE(b.SCRIP_DETAILS,'//PRTFS_Data/RE_Qty') AS RE_qty,";
                lcSqlstatement += " a.status as status,";
                lcSqlstatement += " '' as message, '' as bankname, '' as craefno, '' as DM_qty, '' as craechargerate, '' as lineno";

                lcSqlstatement += " FROM custodianholdingheader a";
                lcSqlstatement += " LEFT OUTER JOIN custodianholdingdetail b";
                lcSqlstatement += " ON a.firmnumber = b.firmnumber";
                lcSqlstatement += " AND a.transactionnumber = b.transactionnumber";
                lcSqlstatement += " AND a.transactionsubnumber = b.transactionsubnumber";
                // The firm number is bound as a parameter instead of being concatenated into the
                // text.
                lcSqlstatement += " WHERE a.firmnumber = :firmnumber";
                #endregion
                #region Execute The Query
                // The adapter is kept on the shared loLdcommon object and replaced by the second
                // query below; the finally block disposes whichever one is there last.
                loLdcommon.moDataadapter = new OracleDataAdapter(lcSqlstatement, loLdcommon.gcConn);
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add("firmnumber", loLdcommon.gcFirmnumber);
                // The returned count marks where the file's rows start, so the validation loop
                // skips every row the query brought back. Example: if the query returns 4 rows,
                // the first file row sits at index 4.
                int lnconvertedtextmasterdata = loLdcommon.moDataadapter.Fill(lodatatableconvertedtext);
                #endregion
                DataTable lodtisinmaster = new DataTable();
                // The ISIN master is searched below by its scripcode column against each kept
                // line's craefno value.
                lodtisinmaster = loLdmasters.getIsinmaster(1, 1, "", "", "", tcBackend, 1, loLdcommon);
                // The same "OK" prefix check applies after the ISIN master load. The settlement
                // table and the converted table must both be released before returning.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    if (cdslstreamwriter != null)
                    {
                        cdslstreamwriter.Dispose();
                    }
                    if (nsdlstreamwriter != null)
                    {
                        nsdlstreamwriter.Dispose();
                    }
                    if (myfile != null)
                    {
                        myfile.Dispose();
                    }
                    lodtsettlementmaster.Rows.Clear();
                    lodtsettlementmaster.Dispose();
                    lodtsettlementmaster = null;
                    lodatatableconvertedtext.Dispose();
                    lodtisinmaster?.Rows?.Clear();
                    lodtisinmaster?.Dispose();
                    lodtisinmaster = null;
                    return null;
                }
                // Like the first table, this one gets its schema from a query; its existing rows
                // are counted and never written to the output files.
                DataTable lodatatablephysicalinstruction = new DataTable();
                #region Sql Statement
                lcSqlstatement = string.Empty;
                // DECODE splits the fingerprint number into two columns: fingerprintnumber when
                // controlaccounttype is '9' or '1', fingerprintnumber1 for any other value.
                lcSqlstatement += "select distinct vh.message,vh.clientid,vh.clientname,vht.valuetext holdertype,vhh.mobileno,vhh.emailid,vh.remarks,cv1.valuetext clienttype,cv2.valuetext poa,vfv.valuetext flagnri,";
                lcSqlstatement += "(DECODE(sfl.controlaccounttype,'9',sfl.fingerprintnumber,'1',sfl.fingerprintnumber,NULL)) AS fingerprintnumber,";
                lcSqlstatement += "(DECODE(sfl.controlaccounttype,'9',NULL,'1',NULL,sfl.fingerprintnumber)) AS fingerprintnumber1,";
                lcSqlstatement += "sfl.FIRMNUMBER,sfl.REGISTERNUMBER,sfl.PHYSICFOLIOPREFIX||sfl.physicfolionumber || sfl.physicfoliosuffix AS PHYSICFOLIO,";
                lcSqlstatement += "sfl.SCRIP_CD,sfl.BOOKTYPE,sfl.SETTMNT_ID,sfl.PRTFS_NO,sfl.QTY_STATUS,";
                // The three holder address lines are joined with line feeds, CHR(10), into one
                // address column.
                lcSqlstatement += "sfl.QTY,sfl.HOLDERADDRESSLINE1||CHR (10) ||sfl.HOLDERADDRESSLINE2||CHR (10)||sfl.HOLDERADDRESSLINE3 AS address,";
                lcSqlstatement += "vh.holdercity,vh.holdercity AS CITY_CD,vh.holderstate,vh.holderstate AS STATE_CD,vh.holdercountry,";
                lcSqlstatement += "vh.holdercountry AS COUNTRY_CD,vh.holderpincode,vhh.bankname bankname,vhh.bankcode bankcode,vhh.branchcode branchcode,";
                // The empty-string columns from exprnnumber to status are the fields each new
                // instruction row fills before it is written out.
                lcSqlstatement += "'' as exprnnumber,'' as prefixname,'' as depositorydpid,'' as settlementnumber,'' as craefno,'' as lastlineno,'' as tradedate,";
                lcSqlstatement += "'' as transactioncode,'' as debitdptype,'' as creditdptype,'' as sequencenumber,'' as instno,'' as accountsord,'' as status ";
                lcSqlstatement += "FROM vallidation_holder vh left outer join custodianstandinginstructions x1 ON vh.firmnumber = x1.firmnumber and vh.clientid = x1.clientnumber ";
                lcSqlstatement += "left outer join custodianholderheader vhh on x1.firmnumber = vhh.firmnumber and x1.thirdpartyreferencenumber = vhh.CUSTODIANREFNUMBER ";
                lcSqlstatement += "left outer join custodiancontrolvalues vht on vhh.holdertype = vht.controlcode and vht.controltype = 110 ";
                lcSqlstatement += "left outer join valuefile cv1 on vhh.firmnumber = cv1.firmnumber and vhh.clienttype = cv1.value and cv1.controlcode = 148 ";
                lcSqlstatement += "left outer join valuefile cv2 on vhh.firmnumber = cv2.firmnumber and vhh.clientpoa = cv2.value and cv2.controlcode = 149 ";
                lcSqlstatement += "left outer join valuefile vfv on vhh.firmnumber = vfv.firmnumber and vhh.NRIFLAG = vfv.value and vfv.controlcode = 8 ";
                lcSqlstatement += "LEFT OUTER JOIN suspd_fngrprnt_lnk sfl ON vh.firmnumber = sfl.firmnumber ";
                lcSqlstatement += " WHERE vh.firmnumber = :firmnumber";
                #endregion
                #region Execute Query
                loLdcommon.moDataadapter = new OracleDataAdapter(lcSqlstatement, loLdcommon.gcConn);
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add("firmnumber", loLdcommon.gcFirmnumber);
                // This count is the first index the write loop uses, so only rows added from the
                // file reach the output files.
                int lnphysicalinstructionmasterdata = loLdcommon.moDataadapter.Fill(lodatatablephysicalinstruction);
                #endregion

                string cdslfilepath = string.Empty;
                string nsdlfilepath = string.Empty;
                // Each name is the folder, a backslash, CDSL_ or NSDL_, then exchange code, book
                // type code, settlement, user id and a dd_MM_yyyy-HH_mm_ss timestamp joined by
                // underscores, ending in .PRN. Example: exchange X1, book type PM, settlement 1200
                // and user U1 give CDSL_X1_PM_1200_U1_ followed by the timestamp. Each name takes
                // its own DateTime.Now, so the two timestamps differ when a second boundary falls
                // between the calls.
                cdslfilepath = lcpath + @"\CDSL_" + tcExchangecode.Trim() + "_" + tcBooktypecode.Trim() + "_" + tnSettlement + "_" + loLdcommon.gcUserid.Trim() + "_" + DateTime.Now.ToString("dd_MM_yyyy-HH_mm_ss") + ".PRN";
                // Opening a StreamWriter on a path creates or overwrites the file at once, so both
                // files exist even if no line is later written to them.
                cdslstreamwriter = new StreamWriter(cdslfilepath);
                nsdlfilepath = lcpath + @"\NSDL_" + tcExchangecode.Trim() + "_" + tcBooktypecode.Trim() + "_" + tnSettlement + "_" + loLdcommon.gcUserid.Trim() + "_" + DateTime.Now.ToString("dd_MM_yyyy-HH_mm_ss") + ".PRN";
                nsdlstreamwriter = new StreamWriter(nsdlfilepath);

                string lcremarksconstant = string.Empty;
                // The book type code picks the value that a PRN line's trimmed second field must
                // equal for the line to be kept. NS and NP map to the same value, and any unlisted
                // code gives an empty string, which keeps only lines whose second field is blank.
                switch (tcBooktypecode.Trim())
                {
                    case "PM":
                        lcremarksconstant = "33";
                        break;
                    case "QM":
                        lcremarksconstant = "18";
                        break;
                    case "RM":
                        lcremarksconstant = "24";
                        break;
                    case "SM":
                        lcremarksconstant = "17";
                        break;
                    case "TM":
                        lcremarksconstant = "41";
                        break;
                    case "AM":
                        lcremarksconstant = "68";
                        break;
                    case "BM":
                        lcremarksconstant = "77";
                        break;
                    case "CM":
                        lcremarksconstant = "16";
                        break;
                    case "DM":
                        lcremarksconstant = "35";
                        break;
                    case "EM":
                        lcremarksconstant = "28";
                        break;
                    case "FM":
                        lcremarksconstant = "40";
                        break;
                    case "NN":
                        lcremarksconstant = "168";
                        break;
                    case "NW":
                        lcremarksconstant = "171";
                        break;
                    case "NS":
                        lcremarksconstant = "290";
                        break;
                    case "NP":
                        lcremarksconstant = "290";
                        break;
                    case "WN":
                        lcremarksconstant = "169";
                        break;
                    case "WW":
                        lcremarksconstant = "170";
                        break;
                    default:
                        lcremarksconstant = "";
                        break;
                }
                // i counts kept lines only, starting at 1, and feeds the lineno column.
                int i = 1;
                myfile = File.OpenText(tcPrnfile);
                string firstline = myfile.ReadLine(); // Eliminate first line
                // Peek returns -1 at end of file, so an empty or header-only file yields no rows
                // and still ends with two empty output files and the success message.
                while (myfile.Peek() != -1)
                {
                    // Splitting on commas has no quote handling, so a field that contains a comma
                    // shifts every later index. Every line needs at least two fields for the
                    // filter test, and a kept line needs nine, or eleven when tcFiletype is not B;
                    // a shorter line throws and the catch block makes the whole call return null.
                    string[] records = myfile.ReadLine().Split(',');
                    // The matched second field is also stored as scripcode, so all kept rows carry
                    // the same scripcode apart from padding.
                    if (Convert.ToString(records[1]).Trim() == lcremarksconstant)
                    {
                        DataRow lodatarowconvertedtext = lodatatableconvertedtext.NewRow();
                        // message starts empty and each failed check below overwrites it, so only
                        // the last failing check's text survives. Example: a line whose settlement
                        // differs from tnSettlement and whose RE quantity is not numeric ends with
                        // "CAA RE Qty Is Non Numeric".
                        lodatarowconvertedtext["message"] = "";
                        lodatarowconvertedtext["accountnumber"] = records[0];
                        lodatarowconvertedtext["scripcode"] = records[1];
                        double qty = 0;
                        // A numeric settlement is stored as read and compared with tnSettlement as
                        // an integer; a non-numeric one is stored as 0 with its own message.
                        if (Double.TryParse(records[2], out qty) == true)
                        {
                            lodatarowconvertedtext["settlement"] = records[2];
                            if (Convert.ToInt32(records[2]) != tnSettlement)
                            {
                                lodatarowconvertedtext["message"] = "CAA Settlement Different";
                            }
                        }
                        else
                        {
                            lodatarowconvertedtext["settlement"] = 0;
                            lodatarowconvertedtext["message"] = "CAA Settlement Is Non Numeric";
                        }
                        lodatarowconvertedtext["prtfsnumber"] = records[3];
                        lodatarowconvertedtext["branchcode"] = records[4];
                        // Book type NS fixes the bank name to N.S.D.L and CM to C.D.S.L; every
                        // other book type takes the sixth field.
                        lodatarowconvertedtext["bankname"] = tcBooktypecode.Trim() == "NS" ? "N.S.D.L" : (tcBooktypecode.Trim() == "CM" ? "C.D.S.L" : records[5]);
                        lodatarowconvertedtext["craefno"] = records[6];
                        // qty is only a scratch target for TryParse; the column keeps the original
                        // text, or 0 when it does not parse.
                        if (double.TryParse(records[7], out qty) == true)
                        {
                            lodatarowconvertedtext["RE_qty"] = records[7];
                        }
                        else
                        {
                            lodatarowconvertedtext["RE_qty"] = 0;
                            lodatarowconvertedtext["message"] = "CAA RE Qty Is Non Numeric";
                        }
                        lodatarowconvertedtext["status"] = records[8];
                        // File type B carries no DM quantity or charge rate, so those columns get
                        // an empty string and 0, and the later nonzero test uses RE_qty instead.
                        if (tcFiletype == "B")
                        {
                            lodatarowconvertedtext["DM_qty"] = "";
                            lodatarowconvertedtext["craechargerate"] = 0;
                        }
                        else
                        {
                            lodatarowconvertedtext["DM_qty"] = records[9];
                            if (double.TryParse(records[10], out qty) == true)
                            {
                                lodatarowconvertedtext["craechargerate"] = records[10];
                            }
                            else
                            {
                                lodatarowconvertedtext["craechargerate"] = 0;
                                lodatarowconvertedtext["message"] = "CAA Charge Rate Is Non Numeric";
                            }
                        }
                        // lineno is tnSettlement plus the kept-line counter. Example: with
                        // tnSettlement 1200 the first kept line gets 1201 and the third gets 1203.
                        lodatarowconvertedtext["lineno"] = (tnSettlement + i);
                        // Rows from the file are appended after any rows the query returned, and
                        // only the file's rows are checked by the loop below.
                        lodatatableconvertedtext.Rows.Add(lodatarowconvertedtext);
                        i++;
                    }
                }
                // mandatoryflag turns true when any checked row's ISIN is missing, and then no
                // instruction is written to either file.
                bool mandatoryflag = false;
                // j advances for every row with an empty message, whether or not an instruction is
                // made from it, so instruction numbers can skip. Example: if the first clean row
                // has a zero charge rate and the second has a maintained ISIN, the second gets
                // exprnnumber 2.
                int j = 1;
                for (int m = lnconvertedtextmasterdata; m <= lodatatableconvertedtext.Rows.Count - 1; m++)
                {
                    // Rows that already carry a message are left as they are and do not advance j.
                    if (string.IsNullOrWhiteSpace(Convert.ToString(lodatatableconvertedtext.Rows[m]["message"])) == true)
                    {
                        // For type B the RE quantity must be nonzero; for other types the charge
                        // rate must be. A row with a zero value produces no instruction and no
                        // message.
                        if ((Convert.ToDouble(lodatatableconvertedtext.Rows[m]["craechargerate"]) != 0 && tcFiletype != "B")
                            || (Convert.ToDouble(lodatatableconvertedtext.Rows[m]["RE_qty"]) != 0 && tcFiletype == "B"))
                        {
                            // The craefno text goes unquoted into the DataTable filter expression,
                            // so it is compared with scripcode as an expression literal; at least
                            // one matching ISIN master row lets an instruction be built.
                            if (lodtisinmaster.Select("scripcode = " + (lodatatableconvertedtext.Rows[m]["craefno"]) + "").Length > 0)
                            {
                                DataRow lodatarowexprnconvert = lodatatablephysicalinstruction.NewRow();
                                lodatarowexprnconvert["exprnnumber"] = j;
                                lodatarowexprnconvert["prefixname"] = "SLIP";
                                // Status IN selects the CDSL book type as depositorydpid; any
                                // other status selects the NSDL book type.
                                lodatarowexprnconvert["depositorydpid"] = (Convert.ToString(lodatatableconvertedtext.Rows[m]["status"]).Trim() == "IN" ? tcCdslbooktype : tcNsdlbooktype);
                                lodatarowexprnconvert["settlementnumber"] = tnSettlement;
                                lodatarowexprnconvert["craefno"] = lodatatableconvertedtext.Rows[m]["craefno"];
                                lodatarowexprnconvert["lastlineno"] = lodatatableconvertedtext.Rows[m]["lineno"];
                                // tradedate is filled here, but the write loop prints tdPayoutdate
                                // directly in that position.
                                lodatarowexprnconvert["tradedate"] = tdPayoutdate;
                                // The stored quantity is RE_qty for type B files and the charge
                                // rate otherwise, the same value that passed the nonzero test.
                                lodatarowexprnconvert["qty"] = (tcFiletype == "B" ? Convert.ToDouble(lodatatableconvertedtext.Rows[m]["RE_qty"]) : Convert.ToDouble(lodatatableconvertedtext.Rows[m]["craechargerate"]));
                                lodatarowexprnconvert["transactioncode"] = "";
                                lodatarowexprnconvert["debitdptype"] = "";
                                lodatarowexprnconvert["creditdptype"] = "";
                                lodatarowexprnconvert["sequencenumber"] = 0;
                                lodatarowexprnconvert["instno"] = 0;
                                lodatarowexprnconvert["accountsord"] = "";
                                lodatarowexprnconvert["status"] = lodatatableconvertedtext.Rows[m]["status"];
                                lodatatablephysicalinstruction.Rows.Add(lodatarowexprnconvert);
                            }
                            else
                            {
                                // This branch runs only for rows whose message was empty, so the
                                // result is just "ISIN Not Maintained"; the row stays in the
                                // returned table with that message.
                                lodatatableconvertedtext.Rows[m]["message"] = Convert.ToString(lodatatableconvertedtext.Rows[m]["message"]).Trim() + "ISIN Not Maintained";
                                mandatoryflag = true;
                            }
                        }
                        j++;
                    }
                } // for (zero to lodatatableconvertedtext.Rows.Count - 1)
                // When any ISIN was missing this loop is skipped; the files created above are
                // still closed and their paths returned.
                if (mandatoryflag == false)
                {
                    for (int n = lnphysicalinstructionmasterdata; n <= lodatatablephysicalinstruction.Rows.Count - 1; n++)
                    {
                        // Like the test that fills depositorydpid, this status is trimmed, so a
                        // status with padding, such as "IN ", goes to the CDSL file with the CDSL
                        // book type.
                        if (Convert.ToString(lodatatablephysicalinstruction.Rows[n]["status"]).Trim() == "IN")
                        {
                            cdslstreamwriter.WriteLine(lodatatablephysicalinstruction.Rows[n]["exprnnumber"] + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["prefixname"] + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["depositorydpid"] + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["settlementnumber"] + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["craefno"] + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["lastlineno"] + "~"
                                                        + tdPayoutdate.ToString("dd/MM/yyyy") + "~"
                                                        + Convert.ToDouble(lodatatablephysicalinstruction.Rows[n]["qty"]) + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["transactioncode"] + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["debitdptype"] + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["creditdptype"] + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["sequencenumber"] + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["instno"] + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["accountsord"] + "~");
                        }
                        else
                        {
                            // NSDL lines use the same layout as CDSL lines; only the target file
                            // differs.
                            nsdlstreamwriter.WriteLine(lodatatablephysicalinstruction.Rows[n]["exprnnumber"] + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["prefixname"] + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["depositorydpid"] + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["settlementnumber"] + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["craefno"] + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["lastlineno"] + "~"
                                                        + tdPayoutdate.ToString("dd/MM/yyyy") + "~"
                                                        + Convert.ToDouble(lodatatablephysicalinstruction.Rows[n]["qty"]) + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["transactioncode"] + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["debitdptype"] + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["creditdptype"] + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["sequencenumber"] + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["instno"] + "~"
                                                        + lodatatablephysicalinstruction.Rows[n]["accountsord"] + "~");
                        }
                    }
                }
                // Closing the writers flushes the buffered lines to disk before the paths are
                // handed back to the caller.
                if (cdslstreamwriter != null)
                {
                    cdslstreamwriter.Close();
                }
                if (nsdlstreamwriter != null)
                {
                    nsdlstreamwriter.Close();
                }
                if (myfile != null)
                {
                    myfile.Close();
                }
                tcCdslFiletoimport = cdslfilepath;
                tcNsdlFiletoImport = nsdlfilepath;
                // The success message starts with 00 rather than OK, and its count includes rows
                // from the first query and rows that failed validation as well as the file rows
                // that passed.
                loLdcommon.gcErrormessage = "00 : Sucessfully Converted Data Count :" + lodatatableconvertedtext.Rows.Count;
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                if (cdslstreamwriter != null)
                {
                    cdslstreamwriter.Dispose();
                }
                if (nsdlstreamwriter != null)
                {
                    nsdlstreamwriter.Dispose();
                }
                if (myfile != null)
                {
                    myfile.Dispose();
                }
                // Only the returned table survives the call; the settlement, ISIN and instruction
                // tables are cleared and disposed.
                lodtsettlementmaster.Rows.Clear();
                lodtsettlementmaster.Dispose();
                lodtsettlementmaster = null;
                lodtisinmaster.Rows.Clear();
                lodtisinmaster.Dispose();
                lodtisinmaster = null;
                lodatatablephysicalinstruction.Rows.Clear();
                lodatatablephysicalinstruction.Dispose();
                lodatatablephysicalinstruction = null;
                return lodatatableconvertedtext;
            }
            catch (Exception loerr)
            {
                // The line number comes from the first ":line N" in the stack trace and stays 0
                // when the trace carries no line information.
                int lineNumber = 0;
                if (Regex.IsMatch(loerr.StackTrace, @":line (\d+)") == true)
                {
                    if (Regex.Match(loerr.StackTrace, @":line (\d+)").Index > 0)
                    {
                        lineNumber = Convert.ToInt32(Regex.Match(loerr.StackTrace, @":line (\d+)").Groups[1].Value);
                    }
                }
                // The message combines the exception text, this method's name and that line
                // number, and the log call also records the last SQL statement built.
                loLdcommon.gcErrormessage = "Error : " + loerr.Message + Environment.NewLine + "Method Name : " + MethodBase.GetCurrentMethod().Name + " Line" + " : " + lineNumber.ToString();
                loLdcommon.WriteToErrorLog(MethodBase.GetCurrentMethod().Name, loerr.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, lcSqlstatement);
                // Writers are closed so partly written files are released, and the out paths are
                // reset below so the caller gets no file to import.
                if (cdslstreamwriter != null)
                {
                    cdslstreamwriter.Close();
                }
                if (nsdlstreamwriter != null)
                {
                    nsdlstreamwriter.Close();
                }
                if (myfile != null)
                {
                    myfile.Close();
                }
                if (cdslstreamwriter != null)
                {
                    cdslstreamwriter.Dispose();
                }
                if (nsdlstreamwriter != null)
                {
                    nsdlstreamwriter.Dispose();
                }
                if (myfile != null)
                {
                    myfile.Dispose();
                }
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                tcCdslFiletoimport = null;
                tcNsdlFiletoImport = null;
                return null;
            }
            finally
            {
                // Runs after any exit from the try block, including the early returns and the
                // catch, so the caller's adapter and connection are disposed and their fields set
                // to null.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }
        }
    }
}
