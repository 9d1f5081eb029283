/*
 * Converts an exchange square-off file into a tilde-separated debit instruction file and returns
 * the parsed file rows as a DataTable. NseSquareoffconversion first checks the environment, the
 * arguments, and the settlement and EOD exchange parameter records. It then loads the holdings to
 * draw from and reads the comma-separated file, in one of two layouts, into an in-memory table.
 * Each valid row is matched to a company code and to holdings, which are consumed in order across
 * rows, and one or more lines are written for it. The shared loLdcommon object carries the
 * connection, the data adapter and the status message, and the finally block disposes and clears
 * the connection, so each call needs a fresh one.
 */
using System;
using System.Linq;
using System.Data;
using Microsoft.Win32;
using System.IO;
using System.IO.Ports;
using initconnect;
using BLL;
using System.Security.Cryptography;
using System.Reflection;
using System.Text.RegularExpressions;
using shortage;
using System.Net.NetworkInformation;
using System.Resources;
using System.Security.Policy;
using Microsoft.VisualBasic;

namespace DematInsertion
{
    public partial class DematInsert:BllDisposable
    {
        /// <summary>
        /// Returns null on failure with a coded reason in loLdcommon.gcErrormessage. On success it
        /// returns the parsed rows and sets tcOutputfile to the written path. tnCreditcloseout
        /// chooses between the DEL and DEM sets of holdings and file rows, tnCommonfileformat picks
        /// the input layout, and tnIgnoreStt fixes the time part of the stamps in each output line.
        /// </summary>
        public DataTable NseSquareoffconversion(int tnDatasessionid, string tcExchangecode, string tcBooktypecode, int tnSettlement, Ldcommon.ldclasslibrary loLdcommon,
                                         string tcPrnfile, DateTime tdTransactiondate,
                                         string tcFilepath, string tcBackend, string tcBooktype, string tcExchangeOperation,
                                         LdAddon.ldclasslibrary loLdAddon, int tnCreditcloseout, out string tcOutputfile,int tnIgnoreStt, int tnCommonfileformat)
        {
            // The out parameter must be assigned on every path, and it stays null unless the whole
            // file has been written.
            tcOutputfile = null;

            // A 32-bit process on a 64-bit OS is refused. This check and the connection check
            // return before the try block, so the finally block does not dispose the connection on
            // these paths.
            if (Environment.Is64BitOperatingSystem == true)
            {
                if (Environment.Is64BitProcess == false)
                {
                    loLdcommon.gcErrormessage = "LD0001: Please change to x64 Environment for installation.";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    { loLdcommon.gcConn.Close(); }
                    return null;
                }
            }

            
            if (loLdcommon.gcConn.State != System.Data.ConnectionState.Open) { loLdcommon.gcErrormessage = "LD0073: Database connection not available"; return null; }

            StreamWriter loStreamwriter = null;
            StreamReader loStreamreader = null;
            string lcSqlstring=string.Empty;
            string lcPath, lcRow;
  
            DataTable ResultView;
            try
            { 
                ResultView = new DataTable();

                 // Each failed check below sets a coded message, closes an open connection and
                 // releases any tables already filled before it returns null. The finally block
                 // then disposes the adapter and the connection.
                 if (string.IsNullOrEmpty(tcPrnfile))
                     {
                     loLdcommon.gcErrormessage = "LD0259: No file selected to convert"; 
                     if (loLdcommon.gcConn.State == ConnectionState.Open)
                     {loLdcommon.gcConn.Close();}
                      ResultView?.Rows?.Clear();ResultView?.Dispose();
                      return null;
                      }

                 // Only the INSERT operation is handled. The value is trimmed, but its case must
                 // match exactly.
                 if (tcExchangeOperation.Trim() != "INSERT") { loLdcommon.gcErrormessage = "LD1016:Processid not Valid"; if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); } ResultView?.Rows?.Clear(); ResultView?.Dispose(); return null; }

                 if (!File.Exists(tcPrnfile)) { loLdcommon.gcErrormessage = "LD0128: File : " + tcPrnfile + " is NOT FOUND"; if (loLdcommon.gcConn.State == ConnectionState.Open){loLdcommon.gcConn.Close();} ResultView?.Rows?.Clear();ResultView?.Dispose(); return null; }

                 // Process id 5 is passed to the settlement master lookup. The returned rows are
                 // only checked for presence and are released at the end.
                 int lnProcessid = 5;
                ResultView = loLdAddon.getSettlementmaster(tnDatasessionid, lnProcessid, tcExchangecode, tcBooktypecode, tnSettlement, System.DateTime.Now, loLdcommon);

                // Callees report success with a message that starts with "OK". Any other prefix
                // aborts the run. The message must be at least two characters long, or Substring
                // throws and the catch block handles it.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK") { if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); } ResultView?.Rows?.Clear(); ResultView?.Dispose(); return null; }
                if (ResultView.Rows.Count == 0) { loLdcommon.gcErrormessage = "LD0212:Failed to retrieve settlement master record"; if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); } ResultView?.Rows?.Clear(); ResultView?.Dispose(); return null; }
                
                 // Only the context column of the first row of this EOD parameter table is used,
                 // and it goes into every output line.
                 var loExchangeparameter = loLdAddon.getExchangeparameter(2, 1, "", "", "exchangedp", "EOD", tcExchangecode, "", loLdcommon);
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK") { if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); } loExchangeparameter?.Rows?.Clear(); loExchangeparameter?.Dispose(); ResultView?.Rows?.Clear(); ResultView?.Dispose(); return null; }
                 if (loExchangeparameter.Rows.Count == 0) { loLdcommon.gcErrormessage = "LD2542:Failed to retrieve Exchange Parameter 'EOD' record for exchangecode " + tcExchangecode; if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); } loExchangeparameter?.Rows?.Clear();loExchangeparameter?.Dispose();; ResultView?.Rows?.Clear(); ResultView?.Dispose(); lcSqlstring = null; return null; }

                 
                lcPath = string.Empty;
                // A blank output folder falls back to the user's temp directory. A missing folder
                // is created, and if that fails the method returns null without setting a message
                // here.
                if (tcFilepath.Trim() == "") { lcPath = System.IO.Path.GetTempPath(); } else { lcPath = tcFilepath.Trim(); }

                if (!Directory.Exists(lcPath))
                {
                    if (!loLdcommon.Createdirectory(lcPath))
                    { loExchangeparameter?.Rows?.Clear(); loExchangeparameter?.Dispose(); ResultView?.Rows?.Clear(); ResultView?.Dispose(); lcSqlstring = null; return null; }
                }

                var loHolding = new DataTable();
                 lcSqlstring=string.Empty;


                 // Holdings come from process id 4 rows for this firm, exchange, book type and
                 // settlement. With tnCreditcloseout 0 only DEL rows in batch 11 are taken,
                 // otherwise only DEM rows. Their balqty is later drawn down only in memory.
                 lcSqlstring = "select a.hfcode,a.acno,a.isin,nvl(a.coacode,'0') as coacode,a.batchno,nvl(b.shortname,' ') as shortname,a.qty as balqty ";
                 lcSqlstring = lcSqlstring + "from msajag.addongendemat a,camast b  ";
                 lcSqlstring = lcSqlstring + "where a.processid=4 ";
                 lcSqlstring = lcSqlstring + "and a.isin = b.isin (+) ";
                 lcSqlstring = lcSqlstring + "and  a.firmnumber= :firmnumber ";
                 lcSqlstring = lcSqlstring + "and  a.exchangecode= :exchangecode ";
                 lcSqlstring = lcSqlstring + "and  a.booktypecode= :booktypecode ";
                 lcSqlstring = lcSqlstring + "and  a.settlementno= :settlementno ";
                if (tnCreditcloseout == 0) { lcSqlstring = lcSqlstring + "and Trim(a.coacode)='DEL' and trim(a.batchno)='11' "; } else { lcSqlstring = lcSqlstring + "and Trim(a.coacode)='DEM' "; }
                 var loHoldingadapter = new Oracle.ManagedDataAccess.Client.OracleDataAdapter(lcSqlstring, loLdcommon.gcConn);
                 // BindByName makes the :name placeholders bind by parameter name rather than by
                 // the order the parameters are added.
                 loHoldingadapter.SelectCommand.BindByName = true;
                 loHoldingadapter.SelectCommand.Parameters.Add(new Oracle.ManagedDataAccess.Client.OracleParameter("firmnumber", loLdcommon.gcFirmnumber));
                 loHoldingadapter.SelectCommand.Parameters.Add(new Oracle.ManagedDataAccess.Client.OracleParameter("exchangecode", tcExchangecode));
                 loHoldingadapter.SelectCommand.Parameters.Add(new Oracle.ManagedDataAccess.Client.OracleParameter("booktypecode", tcBooktypecode));
                 loHoldingadapter.SelectCommand.Parameters.Add(new Oracle.ManagedDataAccess.Client.OracleParameter("settlementno", tnSettlement));
                 // The adapter is stored on loLdcommon so the finally block can dispose whichever
                 // adapter was stored last.
                 loLdcommon.moDataadapter = loHoldingadapter;
                 loLdcommon.moDataadapter.Fill(loHolding);

                 lcSqlstring=string.Empty;
                 // The 1 = 2 condition returns no rows, so Fill only creates the columns. These
                 // are the two settlement dates plus the empty text columns that each parsed file
                 // line fills.
                 lcSqlstring = "select settlementstartdate,settlementenddate,'' as isin,'' as cmid,'' as transactiontype,'' as quantity,'' as open_quantity,'' as exec_quantity,'' as bal_quantity,'' as remarks ";
                 lcSqlstring = lcSqlstring + "from msajag.settlement where 1 = 2 ";
 
                 loLdcommon.moDataadapter = new Oracle.ManagedDataAccess.Client.OracleDataAdapter(lcSqlstring, loLdcommon.gcConn);
                 var loXdiff = new DataTable();
                 loLdcommon.moDataadapter.Fill(loXdiff);

                 // The first line is read and dropped as a header. An empty file makes ReadLine
                 // return null, so Split throws and the catch block reports it.
                 loStreamreader = File.OpenText(tcPrnfile);

                 string[] lcReadlines = loStreamreader.ReadLine().Split(',');
                 // Peek returns -1 at end of file, so every remaining line, blank ones included,
                 // is split on plain commas with no quote handling.
                 while (loStreamreader.Peek() != -1)
                     {
                     lcReadlines = loStreamreader.ReadLine().Split(',');

                     if (tnCommonfileformat == 0)
                     {
                         // Only lines with all 7 fields whose open quantity field parses as a
                         // number are taken. Blank or text lines are skipped without error.
                         if (lcReadlines.Length > 6 && double.TryParse(lcReadlines[4], out double result) == true)
                         {
                             // R, NR and A book types keep rows whose member field is neither Q
                             // nor 002. M and AM keep rows that are Q or 002, and also any row
                             // whose transaction type is INSERT. The && operator binds tighter
                             // than ||, so each pair is tested on its own.
                             if ((tcBooktypecode.Trim() == "R" || tcBooktypecode.Trim() == "NR" || tcBooktypecode.Trim() == "A") && (lcReadlines[1] != "Q" && lcReadlines[1] != "002")
                                 || (tcBooktypecode.Trim() == "M" || tcBooktypecode.Trim() == "AM") && (lcReadlines[1] == "Q" || lcReadlines[1] == "002")
                                 || (tcBooktypecode.Trim() == "M" || tcBooktypecode.Trim() == "AM") && lcReadlines[2] == "INSERT")
                             {
                                 DataRow lcRow2 = loXdiff.NewRow();
                                 lcRow2["isin"] = lcReadlines[0];
                                 // Q and 002 are both stored as member 000, so those rows look up
                                 // the company list and are written under 000.
                                 lcRow2["cmid"] = System.Convert.ToString(lcReadlines[1]).Trim() == "Q" || Convert.ToString(lcReadlines[1]).Trim() == "002" ? "000" : lcReadlines[1];
                                 lcRow2["transactiontype"] = lcReadlines[2];

                                 // A non-numeric quantity marks the row with remarks ".". The row
                                 // stays in the returned table but is skipped by the output loop.
                                 if (double.TryParse(lcReadlines[3], out result) == true)
                                 { lcRow2["quantity"] = lcReadlines[3]; }
                                 else { lcRow2["remarks"] = "."; }

                                 if (double.TryParse(lcReadlines[4], out result) == true)
                                 { lcRow2["open_quantity"] = lcReadlines[4]; }
                                 else { lcRow2["remarks"] = "."; }

                                 if (double.TryParse(lcReadlines[5], out result) == true)
                                 { lcRow2["exec_quantity"] = lcReadlines[5]; }
                                 else { lcRow2["remarks"] = "."; }

                                 if (double.TryParse(lcReadlines[6], out result) == true)
                                 { lcRow2["bal_quantity"] = lcReadlines[6]; }
                                 else { lcRow2["remarks"] = "."; }

                                 loXdiff.Rows.Add(lcRow2);
                             }
                         }
                     }
                     else
                     {
                         // The common layout needs at least 19 fields and a numeric open quantity
                         // at index 16. Index 14 must be CF, and index 15 must be DEL when
                         // tnCreditcloseout is 0 or DEM when it is 1. The book type test then uses
                         // index 9 as the member. Unlike the first layout, there is no INSERT
                         // case.
                         if (lcReadlines.Length > 18 && double.TryParse(lcReadlines[16], out double result) == true)
                         {
                             if (System.Convert.ToString(lcReadlines[14]) == "CF")
                             {
                                 if ((tnCreditcloseout == 0 && lcReadlines[15] == "DEL") || (tnCreditcloseout == 1 && lcReadlines[15] == "DEM"))
                                 {
                                     if ((tcBooktypecode.Trim() == "R" || tcBooktypecode.Trim() == "NR" || tcBooktypecode.Trim() == "A") && (lcReadlines[9] != "Q" && lcReadlines[9] != "002")
                                         || (tcBooktypecode.Trim() == "M" || tcBooktypecode.Trim() == "AM") && (lcReadlines[9] == "Q" || lcReadlines[9] == "002"))
                                     {
                                         DataRow lcRow2 = loXdiff.NewRow();
                                         // The ISIN is right-padded with spaces to at least 10
                                         // characters, so the later Select filters compare against
                                         // that padded text.
                                         lcRow2["isin"] = System.Convert.ToString(lcReadlines[8]).PadRight(10, ' ');
                                         lcRow2["cmid"] = System.Convert.ToString(lcReadlines[9]).Trim() == "Q" || System.Convert.ToString(lcReadlines[9]).Trim() == "002" ? "000" : lcReadlines[9];
                                         lcRow2["transactiontype"] = lcReadlines[5];

                                         if (double.TryParse(lcReadlines[6], out result) == true)
                                         { lcRow2["quantity"] = lcReadlines[6]; }
                                         else { lcRow2["remarks"] = "."; }

                                         if (double.TryParse(lcReadlines[16], out result) == true)
                                         { lcRow2["open_quantity"] = lcReadlines[16]; }
                                         else { lcRow2["remarks"] = "."; }

                                         if (double.TryParse(lcReadlines[17], out result) == true)
                                         { lcRow2["exec_quantity"] = lcReadlines[17]; }
                                         else { lcRow2["remarks"] = "."; }

                                         if (double.TryParse(lcReadlines[18], out result) == true)
                                         { lcRow2["bal_quantity"] = lcReadlines[18]; }
                                         else { lcRow2["remarks"] = "."; }

                                         loXdiff.Rows.Add(lcRow2);
                                     }
                                 }
                             }
                         }
                     }
                }

                 // The company list supplies the coacode for each line. Its status is checked like
                 // the lookups above, and the reader is closed on failure because it is still open
                 // at this point.
                 var loCompanylist = loLdcommon.CompanyForExchange_Booktype(tcExchangecode, tcBooktypecode, 0, "open_bal", 1, 1, "yes", 13);
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK") { if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); } if ((loStreamreader != null)) { loStreamreader.Close(); } loCompanylist?.Rows?.Clear(); loCompanylist?.Dispose(); loExchangeparameter?.Rows?.Clear(); loExchangeparameter?.Dispose(); ResultView?.Rows?.Clear(); ResultView?.Dispose(); lcSqlstring = null; return null; }
 
                // The file name is built from the exchange, book type, user id and the current
                // time in MMddHHmmss form.
                string outputpath = lcPath + "\\RALLEFENDebitinstructionoutput_" + tcExchangecode.Trim() + "_" + tcBooktypecode.Trim() + "_" + loLdcommon.gcUserid.Trim() + "_" + System.DateTime.Now.ToString("MMddHHmmss") + ".modb";
                loStreamwriter = new StreamWriter(outputpath);
                // lcString is not changed anywhere below, so the sixth field of every output line
                // is empty.
                string lcString = "";
                lcRow = string.Empty;
                // The sequence starts at 10000 for the DEL run and at 1 for DEM, and rises by one
                // per written line. It is padded to 7 digits after the yyMMdd date, so 10000
                // becomes 0010000.
                int lndematseq = 1; if (tnCreditcloseout == 0) { lndematseq = 10000; }

                for (int lnCounter = 0; lnCounter <= loXdiff.Rows.Count - 1; lnCounter++)
                {
                    // Rows with remarks set had a non-numeric quantity and produce no output.
                    if (string.IsNullOrWhiteSpace(Convert.ToString(loXdiff.Rows[lnCounter]["remarks"])))
                    {

                        // The coacode comes from the company row for this ISIN and member, falling
                        // back to the row with member 0. It stays empty when neither exists, and
                        // only the first match is used.
                        string hcdp = string.Empty;
                        var lcResultview = loCompanylist.Select("isin='" + Convert.ToString(loXdiff.Rows[lnCounter]["isin"]) + "' and cmid='" + Convert.ToString(loXdiff.Rows[lnCounter]["cmid"]) + "'");

                        if (lcResultview.Length != 0)
                        {
                            hcdp = Convert.ToString(lcResultview[0]["coacode"]);
                        }
                        else
                        {
                            lcResultview = loCompanylist.Select("isin='" + Convert.ToString(loXdiff.Rows[lnCounter]["isin"]) + "' and cmid='0'");
                            if (lcResultview.Length != 0)
                            {
                                hcdp = Convert.ToString(lcResultview[0]["coacode"]);
                            }
                        }

                        // The original open quantity is kept because the holding loop below
                        // reduces it in the table. It is put back once the row is done.
                        double lnOpenqty = Convert.ToDouble(loXdiff.Rows[lnCounter]["open_quantity"]);

                        DataRow[] lcHoldingview = null;
                        // Select returns the live rows of loHolding, so balances reduced for one
                        // file row stay reduced for later rows with the same ISIN. A holding used
                        // down to 0 is no longer selected.
                        lcHoldingview = loHolding.Select("isin='" + Convert.ToString(loXdiff.Rows[lnCounter]["isin"]) + "' and balqty > 0");

                        if (lcHoldingview.Length != 0)
                        {
                            for (int i = 0; i <= lcHoldingview.Length - 1; i++)
                            {
                                // If a holding is smaller than the remaining open quantity, all of it
                                // is used and the loop moves on to the next holding. For example,
                                // with open 100 and holdings of 60 and 70, the first line uses 60
                                // and leaves 40 open.
                                if (Convert.ToDouble(lcHoldingview[i]["balqty"]) < Convert.ToDouble(loXdiff.Rows[lnCounter]["open_quantity"]))
                                {
                                    // Fields are joined by ~: the date with the 7-digit sequence,
                                    // ISIN, member, coacode, the fixed AYYYY0000 value, the empty
                                    // field, P for DEL or D for DEM, this holding's full balance
                                    // as the quantity, the executed quantity, the holding's batch
                                    // number, the EOD context, and then the stamps.
                                    lcRow = tdTransactiondate.ToString("yyMMdd") + lndematseq.ToString().PadLeft(7, '0') + "~"
                                        + Convert.ToString(loXdiff.Rows[lnCounter]["isin"]) + "~" + Convert.ToString(loXdiff.Rows[lnCounter]["cmid"]) + "~"
                                        + hcdp + "~AYYYY0000~" + lcString + "~" + (tnCreditcloseout == 0 ? "P" : "D") + "~"
                                        + Convert.ToString(lcHoldingview[i]["balqty"]).Trim() + "~" + Convert.ToString(loXdiff.Rows[lnCounter]["exec_quantity"]).Trim() + "~" + Convert.ToString(lcHoldingview[i]["batchno"]).Trim() + "~"
                                        + Convert.ToString(loExchangeparameter.Rows[0]["context"]).Trim() + "~" + (tnIgnoreStt == 1 ? tdTransactiondate.ToString("yMMdd") + "9202500" : tdTransactiondate.ToString("yMMdd") + System.DateTime.Now.ToString("HHmmss")) + "~"
                                        + (tnIgnoreStt == 1 ? tdTransactiondate.ToString("yMMdd") + "9202500" : tdTransactiondate.ToString("yMMdd") + System.DateTime.Now.ToString("HHmmss")) + "~"
                                        + tdTransactiondate.ToString("yyMMdd") + lndematseq.ToString().PadLeft(7, '0') + "~~9202500~" + (tnIgnoreStt == 1 ? tdTransactiondate.ToString("yMMdd") + "9202500" : tdTransactiondate.ToString("yMMdd") + System.DateTime.Now.ToString("HHmmss"));
                                    loStreamwriter.WriteLine(lcRow);

                                    // The next holding is compared against this reduced quantity.
                                    // If every holding is smaller, the loop ends with quantity
                                    // still open, and no line is written for that remainder.
                                    loXdiff.Rows[lnCounter]["open_quantity"] = Convert.ToDouble(loXdiff.Rows[lnCounter]["open_quantity"]) - Convert.ToDouble(lcHoldingview[i]["balqty"]);
                                    lcHoldingview[i]["balqty"] = 0;

                                    lndematseq = lndematseq + 1;
                                }
                                else
                                {
                                    // When the holding covers what is left, one line carries the
                                    // remaining open quantity and the loop stops, so later
                                    // holdings for this ISIN are untouched. Each stamp is the
                                    // transaction date in yMMdd form, where the year has no
                                    // leading zero, followed by 9202500 when tnIgnoreStt is 1 or
                                    // by the current HHmmss otherwise.
                                    lcRow = tdTransactiondate.ToString("yyMMdd") + lndematseq.ToString().PadLeft(7, '0') + "~"
                                           + Convert.ToString(loXdiff.Rows[lnCounter]["isin"]) + "~" + Convert.ToString(loXdiff.Rows[lnCounter]["cmid"]) + "~"
                                           + hcdp + "~AYYYY0000~" + lcString + "~" + (tnCreditcloseout == 0 ? "P" : "D") + "~"
                                           + Convert.ToString(loXdiff.Rows[lnCounter]["open_quantity"]).Trim() + "~" + Convert.ToString(loXdiff.Rows[lnCounter]["exec_quantity"]).Trim() + "~" + Convert.ToString(lcHoldingview[i]["batchno"]).Trim() + "~"
                                           + Convert.ToString(loExchangeparameter.Rows[0]["context"]).Trim() + "~" + (tnIgnoreStt == 1 ? tdTransactiondate.ToString("yMMdd") + "9202500" : tdTransactiondate.ToString("yMMdd") + System.DateTime.Now.ToString("HHmmss")) + "~"
                                           + (tnIgnoreStt == 1 ? tdTransactiondate.ToString("yMMdd") + "9202500" : tdTransactiondate.ToString("yMMdd") + System.DateTime.Now.ToString("HHmmss")) + "~"
                                           + tdTransactiondate.ToString("yyMMdd")
                                           + lndematseq.ToString().PadLeft(7, '0') + "~~9202500~"
                                           + (tnIgnoreStt == 1 ? tdTransactiondate.ToString("yMMdd") + "9202500" : tdTransactiondate.ToString("yMMdd") + System.DateTime.Now.ToString("HHmmss"));
                                    loStreamwriter.WriteLine(lcRow);

                                    // The holding keeps the difference for later rows. For
                                    // example, a holding of 70 against 40 still open leaves 30.
                                    lcHoldingview[i]["balqty"] = Convert.ToDouble(lcHoldingview[i]["balqty"]) - Convert.ToDouble(loXdiff.Rows[lnCounter]["open_quantity"]);

                                    lndematseq = lndematseq + 1;
                                    break;

                                }

                            }

                        }
                        else
                        {
                            // With no holding left for the ISIN, one line carries the full open
                            // quantity. It has no batch number field, so it has one field fewer
                            // than the lines above.
                            lcRow = tdTransactiondate.ToString("yyMMdd") + lndematseq.ToString().PadLeft(7, '0') + "~"
                                + Convert.ToString(loXdiff.Rows[lnCounter]["isin"]) + "~" + Convert.ToString(loXdiff.Rows[lnCounter]["cmid"]) + "~"
                                + hcdp + "~AYYYY0000~" + lcString + "~" + (tnCreditcloseout == 0 ? "P" : "D") + "~"
                                + Convert.ToString(loXdiff.Rows[lnCounter]["open_quantity"]).Trim() + "~" + Convert.ToString(loXdiff.Rows[lnCounter]["exec_quantity"]).Trim() + "~"
                                + Convert.ToString(loExchangeparameter.Rows[0]["context"]).Trim() + "~"
                                + (tnIgnoreStt == 1 ? tdTransactiondate.ToString("yMMdd") + "9202500" : tdTransactiondate.ToString("yMMdd") + System.DateTime.Now.ToString("HHmmss")) + "~"
                                + (tnIgnoreStt == 1 ? tdTransactiondate.ToString("yMMdd") + "9202500" : tdTransactiondate.ToString("yMMdd") + System.DateTime.Now.ToString("HHmmss")) + "~"
                                + tdTransactiondate.ToString("yyMMdd")
                                + lndematseq.ToString().PadLeft(7, '0') + "~~9202500~"
                                + (tnIgnoreStt == 1 ? tdTransactiondate.ToString("yMMdd") + "9202500" : tdTransactiondate.ToString("yMMdd") + System.DateTime.Now.ToString("HHmmss"));
                            loStreamwriter.WriteLine(lcRow);

                            lndematseq = lndematseq + 1;
                        }
                        // Restoring the value here makes the returned open_quantity equal the
                        // file's value even after the holding loop drew it down.
                        loXdiff.Rows[lnCounter]["open_quantity"] = lnOpenqty;
                    }

                }
                // Closing the writer flushes the buffered lines to disk before the path is handed
                // back.
                if ((loStreamwriter != null))
                { loStreamwriter.Close(); }

                if ((loStreamreader != null))
                { loStreamreader.Close(); }

                loStreamwriter?.Dispose();loStreamreader?.Dispose();loStreamreader = null;loStreamwriter = null;

                loCompanylist?.Rows?.Clear();loCompanylist?.Dispose(); 
                loExchangeparameter?.Rows?.Clear();loExchangeparameter?.Dispose();
                ResultView?.Rows?.Clear();ResultView?.Dispose();

                lcSqlstring = null;
                // tcOutputfile is set only here, after the file is complete.
                tcOutputfile = outputpath;

                // The count covers every parsed row, including rows with remarks that were not
                // written and rows that produced several lines. This message does not begin with
                // OK.
                loLdcommon.gcErrormessage = "LP0522:Squareoff Holdings data converted for newer shortage policy. No of records processed for conversion " + loXdiff.Rows.Count.ToString();
                if(loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
                // The returned table is not disposed and is left to the caller. The finally block
                // still disposes the connection after this return.
                return loXdiff;
            
            }

            catch (Exception ex)
            {
                int lnErrorline = 0;
                // The line number is read from the text after the first "Line" in the stack trace.
                // It stays 0 unless that match is found past the start.
                if (Regex.IsMatch(ex.StackTrace, "Line.*"))
                {
                    if (Regex.Match(ex.StackTrace, "Line.*").Index > 0)
                    { lnErrorline = Convert.ToInt32(ex.StackTrace.Substring(ex.StackTrace.IndexOf("Line", 0) + 6)); }
                }

                loLdcommon.gcErrormessage = "LD0001:Processid = N.S Error = " + ex.Message + Environment.NewLine + "Method = " + MethodBase.GetCurrentMethod().Name + "Line No = " + lnErrorline.ToString();
                // lcSqlstring holds the SQL text that was being run when the error happened. It is
                // null if the failure came after the queries finished.
                loLdcommon.WriteToErrorLog(MethodBase.GetCurrentMethod().Name, ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, lcSqlstring);

                // A partly written output file may exist on disk, but its path is not returned.
                tcOutputfile = null;
                if ((loStreamwriter != null))
                { loStreamwriter.Close(); }
                if ((loStreamreader != null))
                { loStreamreader.Close(); }

                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {loLdcommon.gcConn.Close();}

                return null;
            }
            finally
            {loLdcommon.moDataadapter?.Dispose(); loLdcommon.moDataadapter = null; loLdcommon.gcConn.Dispose(); loLdcommon.gcConn = null;}
        }
    }
}
