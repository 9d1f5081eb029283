/*
 * Posts one settlement's delivery file into the database. It checks the process, the connection,
 * the setup parameters and the inputs, then loads the settlement, company and master tables. The
 * file is parsed in one of two ways, chosen by the exchange operation: fixed-width records or
 * comma-separated records filtered by service name, depository and settlement. Parsed rows are
 * matched against the master and company tables to build a matching table. Slip numbers are then
 * reserved batch by batch from a slip-book XML table, and the matching rows are written with one
 * array-bound statement. All work goes through the connection, adapter and error-message fields of
 * the passed-in loLdcommon, and the finally block disposes that connection.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using Oracle.ManagedDataAccess.Client;
using BLL;
using Ldcommon;
using Ldmasters;
using LdAddon;
using Controldatabase;
using Shortage;
using InitConnect;
using System.Linq;
using Ldallexception;

namespace DematInsertion
{
    public partial class DematInsert : BllDisposable
    {
		/// <summary>
		/// Needs loLdcommon.gcConn to be open on entry. On any failure it returns null and leaves
		/// the reason in loLdcommon.gcErrormessage. On success it returns a copy of the parsed file
		/// rows, sets tblNotpltopl to a copy of the matching rows and sets the message to a success
		/// prefix followed by the parsed-row count.
		/// </summary>
		public System.Data.DataTable Notionalpooltopoolconversion(int tnDatasessionid, string tcExchangecode, string tcBooktypecode, int tnSettlement, Ldcommon.ldclasslibrary loLdcommon,
           string tcRcbdlfile, DateTime tdTransactiondate, string tcFilepath, string tcBackend, string tcBooktype, string tcDepository, string tcExchangeOperation, out string tcFiletoimport, int tnDirectpayoutallocation,
                                                                   string tcNsdlbooktype, string tcCdslbooktype, LdAddon.ldclasslibrary loLdAddon, Ldmasters.ldclasslibrary loLdmasters, DateTime tdExecutiondate, string tcSlipbookxmlfile,string tcFiletype,out DataTable tblNotpltopl,int tnCommonfileformat)
        {
            // Both out parameters are set before the first exit, so every early return leaves them
            // null.
            tblNotpltopl = null;
            tcFiletoimport = null;
            // On a 64-bit OS a 32-bit process is refused; on a 32-bit OS the check is skipped.
            // This exit and the closed-connection exit below come before the try, so the finally
            // block does not run and gcConn is not disposed on these paths.
            if (Environment.Is64BitOperatingSystem)
            {
                if (!Environment.Is64BitProcess)
                {
                    loLdcommon.gcErrormessage = init(1);
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }
            }
            // The method never opens the connection itself; a closed connection ends the call with
            // the init(122) message and the connection is left untouched.
            if (loLdcommon.gcConn.State != System.Data.ConnectionState.Open)
            {
                loLdcommon.gcErrormessage = init(122);
                return null;
            }
            // The reader is declared outside the try so the catch block can close it whatever
            // point the failure happened at.
            StreamReader rcbdlfiletopost = null; string lcquery = string.Empty;
            DataTable ldtModulevariables; int lnModuleid; DataTable ldtCompany; string lcFilepath; DataTable ldtIsinmast,ldtfiledata,ldtmatchingdata;
            DataRow[] ldrIsindata;
            DataTable ldtSlipbook;
            OracleCommand loOraclecommand;
            OracleTransaction loOracletransaction;
            string lcTicarservicename;
            int lnbatchsize,lncnt;
            string lcoutput;
            bool llFlag;
            List<String> lstisin;
            List<Double> lsttransferqnty;
            List<String> lstbkseriesno;
            List<int> lstslipnumber;
            List<String> lstmsgbookingnumber;
            // Holds the slip number currently being handed out. It is the sum of two slip-book
            // columns and is replaced each time a new slip-book row is reserved.
            int bookingnumberifzero=0;
            DataTable tblreturn;
            
            try
            {
                ldtModulevariables = new DataTable();
                // Each helper call writes a status into gcErrormessage, and success is recognised
                // by its first two characters matching init(1013). A status shorter than two
                // characters makes Substring throw, which sends control to the catch block.
                ldtModulevariables = loLdcommon.getsetupparameters(1, 1);
                if (loLdcommon.gcErrormessage.Substring(0, 2) != init(1013))
                {
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    ldtModulevariables?.Rows.Clear();
                    ldtModulevariables = null;
                    tblreturn = null;
                    return tblreturn;
                }
               
                // Only one depository value is accepted; the error message appends the trimmed
                // value that was passed.
                if (tcDepository.Trim() != init(1179))
                {
                    loLdcommon.gcErrormessage = init(24026) + tcDepository.Trim();
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    ldtModulevariables?.Rows.Clear();
                    ldtModulevariables = null;
                    tblreturn = null;
                    return tblreturn;
                }
                // The execution date must fall inside the inclusive range held in two columns of
                // the first setup row, so a date equal to either bound passes. An empty setup
                // table makes Rows[0] throw into the catch block.
                if (tdExecutiondate < Convert.ToDateTime(ldtModulevariables.Rows[0][init(24139)]) || tdExecutiondate > Convert.ToDateTime(ldtModulevariables.Rows[0][init(24162)]))
                {
                    loLdcommon.gcErrormessage = init(24181);
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    ldtModulevariables?.Rows.Clear();
                    ldtModulevariables = null;
                    tblreturn = null;
                    return tblreturn;
                }
                
                // The nested tests accept exactly two operation values. The first one selects the
                // fixed-width parsing branch below and the other selects the comma-separated
                // branch.
                if (tcExchangeOperation.Trim() != init(18001))  
                {
                    if (tcExchangeOperation.Trim() != init(16435))  
                    {
                        loLdcommon.gcErrormessage = init(24302);
                        if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        ldtModulevariables?.Rows.Clear();
                        ldtModulevariables = null;
                        tblreturn = null;
                        return tblreturn;
                    }
                }

                // A null or empty file name is rejected before the existence check, so File.Exists
                // is only called with a real path.
                if (String.IsNullOrEmpty(tcRcbdlfile))
                {
                    loLdcommon.gcErrormessage = init(14205);
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    ldtModulevariables?.Rows.Clear();
                    ldtModulevariables = null;
                    tblreturn = null;
                    return tblreturn;
                }
                // The message wraps the missing path between two fixed fragments so the caller
                // sees which file was not found.
                if (!(File.Exists(tcRcbdlfile)))
                {
                    loLdcommon.gcErrormessage = init(14304) + tcRcbdlfile + init(11142);
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    ldtModulevariables?.Rows.Clear();
                    ldtModulevariables = null;
                    tblreturn = null;
                    return tblreturn;
                }
            
                // Module id 5 and the current clock time, not tdTransactiondate, are passed to the
                // settlement lookup.
                lnModuleid = 5;
                DataTable ldtSettlement = new DataTable();
                ldtSettlement = loLdAddon.getSettlementmaster(tnDatasessionid, lnModuleid, tcExchangecode, tcBooktypecode, tnSettlement, DateTime.Now, loLdcommon);
                if (loLdcommon.gcErrormessage.Substring(0, 2) != init(1013))
                {
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    ldtSettlement?.Rows.Clear();
                    ldtSettlement = null;
                    ldtModulevariables?.Rows.Clear();
                    ldtModulevariables = null;
                    tblreturn = null;
                    return tblreturn;
                }

                // A successful status with no rows is still treated as an error, because the
                // posting needs the settlement to exist.
                if (ldtSettlement.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = init(1018);
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    ldtSettlement?.Rows.Clear();
                    ldtSettlement = null;
                    ldtModulevariables?.Rows.Clear();
                    ldtModulevariables = null;
                    tblreturn = null;
                    return tblreturn;
                }

                lcFilepath = string.Empty;
                // An empty or whitespace-only path falls back to the system temp directory, and a
                // missing directory is created. This exit is inside the try, so the finally block
                // still disposes the connection even though it is not closed first.
                if (tcFilepath.Trim() == "")
                {
                    lcFilepath = System.IO.Path.GetTempPath();
                }
                else
                {
                    lcFilepath = tcFilepath.Trim();
                }
                if (!(System.IO.Directory.Exists(lcFilepath)))
                {
                    if (!(loLdcommon.Createdirectory(lcFilepath)))
                    {
                        ldtSettlement?.Rows.Clear();
                        ldtSettlement = null;
                        ldtModulevariables?.Rows.Clear();
                        ldtModulevariables = null;
                        tblreturn = null;
                        return tblreturn;
                    }
                }
               
                ldtCompany = new DataTable();
                // The company list is keyed on the column named by init(14403). That key is what
                // lets Rows.Find work in the matching loops, and duplicate values in that column
                // would make setting the key throw.
                ldtCompany = loLdAddon.getcompanylisttable(8, 1, init(14333), init(14403), string.Empty, string.Empty, loLdcommon);
                if (loLdcommon.gcErrormessage.Substring(0, 2) != init(1013))
                {
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    ldtSettlement?.Rows.Clear();
                    ldtSettlement = null;
                    ldtModulevariables?.Rows.Clear();
                    ldtModulevariables = null;
                    ldtCompany?.Rows.Clear();
                    ldtCompany = null;
                    tblreturn = null;
                    return tblreturn;
                }
                ldtCompany.PrimaryKey = new DataColumn[] { ldtCompany.Columns[init(14403)] };
                // On failure the master table is disposed as well as cleared, unlike the other
                // tables, which are only cleared and dropped.
                ldtIsinmast = loLdmasters.getIsinmaster(1, 1, init(14060), init(9952), init(9952), tcBackend, 1, loLdcommon);
                if (loLdcommon.gcErrormessage.Substring(0, 2) != init(1013))
                {
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    ldtIsinmast?.Rows.Clear();
                    ldtIsinmast?.Dispose();
                    ldtSettlement?.Rows.Clear();
                    ldtSettlement = null;
                    ldtModulevariables?.Rows.Clear();
                    ldtModulevariables = null;
                    ldtCompany?.Rows.Clear();
                    ldtCompany = null;
                    tblreturn = null;
                    return tblreturn;
                }
 
                // Both tables start without columns. The two Fill calls in each branch give them
                // their column layout from the query results before any NewRow is used.
                ldtfiledata = new DataTable();
                ldtmatchingdata = new DataTable();

                if (tcExchangeOperation.Trim() == init(18001))
                {
                    lcquery = string.Empty;
                    lcquery = init(14420);
                    lcquery += init(13381);
                    lcquery += init(14489);
                    lcquery += init(14556);
                    lcquery += init(13336);
                    lcquery += init(14621);
                    lcquery += init(14684);
                    lcquery += init(14741);
                    lcquery += init(14806);
                    lcquery += init(14865);
                    lcquery += init(13810);
                    lcquery += init(13831);

                    // The adapter is stored on loLdcommon.moDataadapter and replaced for each
                    // query; the finally block disposes whichever adapter is left.
                    loLdcommon.moDataadapter = new OracleDataAdapter(lcquery, loLdcommon.gcConn);
                    loLdcommon.moDataadapter.Fill(ldtfiledata);                
                    lcquery = string.Empty;
                    lcquery += init(14926);
                    lcquery += init(24395);
                    lcquery += init(15154);
                    lcquery += init(24440);
                    lcquery += init(24513);
                    lcquery += init(15359);
                    lcquery += init(24586);
                    lcquery += init(13810);
                    lcquery += init(13831);
                    loLdcommon.moDataadapter = new OracleDataAdapter(lcquery, loLdcommon.gcConn);
                    loLdcommon.moDataadapter.Fill(ldtmatchingdata);
                    string ldash = string.Empty;
                    // Fixed-width layout: a line is taken only when it is at least 124 characters
                    // long, its 12-character field at offset 60 parses as a number, and its
                    // 16-character field at offset 108 is blank. The kept fields are 0–6, 7–18,
                    // 19–59, 60–71 (the quantity), 72–73, 74–77, 78–107 and 108–123. For example,
                    // a 124-character line with "000000000150" at offset 60 yields a quantity of
                    // 150.
                    rcbdlfiletopost = File.OpenText(tcRcbdlfile);
                    while (rcbdlfiletopost.Peek() != -1)
                    {
                        ldash = rcbdlfiletopost.ReadLine();
                        double _;
                        if (ldash.Length >= 124 && double.TryParse(ldash.Substring(60, 12), out _))
                        {
                            if (String.IsNullOrEmpty(ldash.Substring(108, 16).Trim()))
                            {
                                DataRow ldrNewrows = ldtfiledata.NewRow();
                                // Column lengths copy the fixed offsets exactly, so the values
                                // keep any padding spaces from the file.
                                ldrNewrows[init(10204)] = ldash.Substring(0, 7);
                                ldrNewrows[init(10255)] = ldash.Substring(7, 12);
                                ldrNewrows[init(15793)] = ldash.Substring(19, 41);
                                if (double.TryParse(ldash.Substring(60, 12), out _))
                                {
                                    ldrNewrows[init(10001)] = Convert.ToDouble(ldash.Substring(60, 12));
                                    ldrNewrows[init(15810)] = init(9952);
                                }
                                else
                                {
                                    ldrNewrows[init(10001)] = 0;
                                    ldrNewrows[init(15810)] = init(15827);
                                }
                                ldrNewrows[init(15916)] = ldash.Substring(72, 2);
                                ldrNewrows[init(15933)] = ldash.Substring(74, 4);
                                ldrNewrows[init(15944)] = ldash.Substring(78, 30);
                                ldrNewrows[init(15961)] = ldash.Substring(108, 16);
                                ldtfiledata.Rows.Add(ldrNewrows);
                            }
                        }
                    }
                    // Each parsed row is looked up in the master table by its 12-character code,
                    // and only the first master match is used. When the master row's key is also
                    // found in the company table, a matching row is added. That row records the
                    // zero-based index of the file row, the code, the master key, a company value
                    // and the quantity.
                    int lnRowno = 1;
                    for (int lncnt1 = 0; lncnt1 <= ldtfiledata.Rows.Count - 1; lncnt1++)
                    {
                        DataRow[] ldtemparray = ldtIsinmast.Select(init(14081) + ldtfiledata.Rows[lncnt1][init(10255)]?.ToString() + init(3526));
                        if (ldtemparray.Length > 0)
                        {
                            DataRow ldtresult = ldtCompany.Rows.Find(new object[] { ldtemparray[0][init(14403)] });
                            if (ldtresult != null)
                            {
                                DataRow ldrMatchingEntryrow = ldtmatchingdata.NewRow();
                                ldrMatchingEntryrow[init(15982)] = lncnt1;
                                ldrMatchingEntryrow[init(10255)] = ldtfiledata.Rows[lncnt1][init(10255)];
                                ldrMatchingEntryrow[init(10204)] = ldtemparray[0][init(14403)];
                                ldrMatchingEntryrow[init(13919)] = ldtresult[init(14102)];
                                ldrMatchingEntryrow[init(10001)] = ldtfiledata.Rows[lncnt1][init(10001)];
                                ldrMatchingEntryrow[init(24649)] = init(9952);
                                ldtmatchingdata.Rows.Add(ldrMatchingEntryrow);
                            }
                            else
                            {
                                // A row found in the master table but whose key has no company
                                // entry gets init(16269) appended to its trimmed status. A row
                                // missing from the master table is left unchanged and produces no
                                // matching row.
                                ldtfiledata.Rows[lncnt1][init(15810)] = ldtfiledata.Rows[lncnt1][init(15810)].ToString().Trim() + init(16269);
                            }
                        }
                        lnRowno = lnRowno + 1;
                    }
                }
                else
                {
                    // The comma-separated branch also uses two layout queries: one for the parsed
                    // rows and the same matching-table query as the fixed-width branch.
                    lcquery = string.Empty;
                    lcquery = init(16602);
                    lcquery += init(16667);
                    lcquery += init(16732);
                    lcquery += init(16773);
                    lcquery += init(16838);
                    lcquery += init(16901);
                    lcquery += init(13381);
                    lcquery += init(14489);
                    lcquery += init(16962);
                    lcquery += init(17011);
                    lcquery += init(17068);
                    lcquery += init(17141);
                    lcquery += init(13226);
                    lcquery += init(14865);
                    lcquery += init(13810);
                    lcquery += init(13831);

                    loLdcommon.moDataadapter = new OracleDataAdapter(lcquery, loLdcommon.gcConn);
                    loLdcommon.moDataadapter.Fill(ldtfiledata);

                    lcquery = string.Empty;
                    lcquery += init(14926);
                    lcquery += init(24395);
                    lcquery += init(15154);
                    lcquery += init(24440);
                    lcquery += init(24513);
                    lcquery += init(15359);
                    lcquery += init(24586);
                    lcquery += init(13810);
                    lcquery += init(13831);
                    loLdcommon.moDataadapter = new OracleDataAdapter(lcquery, loLdcommon.gcConn);
                     loLdcommon.moDataadapter.Fill(ldtmatchingdata);
                    lcTicarservicename = string.Empty;
                    string lcBooktypecode = tcBooktypecode.Trim();
                    // The book type code picks the service name that a line must carry, with a
                    // separate mapping for each file format (tnCommonfileformat 0 or any other
                    // value). An unmapped code leaves the name empty, so only lines whose service
                    // field is blank after trimming pass the filter.
                    if (tnCommonfileformat == 0)
                    {
                        if (lcBooktypecode == init(17346) || lcBooktypecode == init(17351))
                            { lcTicarservicename = init(16435); }
                        else if (lcBooktypecode == init(17361))
                            { lcTicarservicename = init(17416); }
                        else if (lcBooktypecode == init(17371))
                            { lcTicarservicename = init(17425); }
                        else if (lcBooktypecode == init(17356))
                            { lcTicarservicename = init(17419); }
                        else if (lcBooktypecode == init(17366))
                            { lcTicarservicename = init(17422); }
                        else if (lcBooktypecode == init(17381))
                            { lcTicarservicename = init(17428); }
                        else if (lcBooktypecode == init(17376))
                            { lcTicarservicename = init(17436); }
                        else if (lcBooktypecode == init(17386))
                            { lcTicarservicename = init(24664); }
                        else if (lcBooktypecode == init(17391))
                            { lcTicarservicename = init(17444); }
                        else
                            { lcTicarservicename = ""; }
                    }
                    else
                    {
                        if (lcBooktypecode == init(17356))
                            { lcTicarservicename = init(24667); }
                        else if (lcBooktypecode == init(17366))
                            { lcTicarservicename = init(24682); }
                        else if (lcBooktypecode == init(17371))
                            { lcTicarservicename = init(24691); }
                        else if (lcBooktypecode == init(17376))
                            { lcTicarservicename = init(17436); }
                        else if (lcBooktypecode == init(17381))
                            { lcTicarservicename = init(24708); }
                        else if (lcBooktypecode == init(17386))
                            { lcTicarservicename = init(17431); }
                        else if (lcBooktypecode == init(17391))
                            { lcTicarservicename = init(17444); }
                        else
                            { lcTicarservicename = ""; }
                    }
                    int lnRowno = 1;
                    // The first line is read and discarded as a header. An empty file gives a null
                    // header, and the loop body never runs.
                    rcbdlfiletopost = File.OpenText(tcRcbdlfile);
                    string lcHeader = rcbdlfiletopost.ReadLine();
                    while (rcbdlfiletopost.Peek() != -1)
                    {
                        // Fields are split on every comma with no quote handling, and indexing
                        // past the end throws into the catch block. Format 0 reads fields up to
                        // index 8, or up to index 10 when the file type is not init(17786). The
                        // other format reads up to index 16.
                        string[] lctemparray = rcbdlfiletopost.ReadLine().Split(',');
                        if (tnCommonfileformat == 0)
                        {
                            // Format 0 keeps a line only if field 1 equals the service name, field
                            // 8 equals the depository and field 2 equals the settlement. A
                            // non-numeric field 2 makes Convert.ToInt32 throw and aborts the whole
                            // posting.
                            if (Convert.ToString(lctemparray[1]).Trim() == lcTicarservicename)
                            {
                                if (Convert.ToString(lctemparray[8]).Trim() == tcDepository)
                                {
                                    if (Convert.ToInt32(lctemparray[2]) == tnSettlement)
                                    {
                                        double _;
                                        // The quantity that must be numeric depends on the file
                                        // type: field 7 when it equals init(17786), otherwise
                                        // field 10.
                                        if ((tcFiletype == init(17786)) && double.TryParse(lctemparray[7], out _) || (tcFiletype != init(17786)) && double.TryParse(lctemparray[10], out _))
                                        {
                                            DataRow ldrNewrows = ldtfiledata.NewRow();
                                            ldrNewrows[init(15810)] = init(9952);
                                            ldrNewrows[init(13919)] = init(9952);
                                            ldrNewrows[init(17456)] = lctemparray[0];
                                            ldrNewrows[init(13963)] = lctemparray[1];
                                            if (double.TryParse(lctemparray[2], out _))
                                            {
                                                ldrNewrows[init(17473)] = lctemparray[2];
                                                if (Convert.ToInt32(lctemparray[2]) != tnSettlement)
                                                {
                                                    ldrNewrows[init(15810)] = init(17488);
                                                }
                                            }
                                            else
                                            {
                                                ldrNewrows[init(17473)] = 0;
                                                ldrNewrows[init(15810)] = init(17555);
                                            }
                                            ldrNewrows[init(17622)] = lctemparray[3];
                                            ldrNewrows[init(17641)] = lctemparray[4];
                                            ldrNewrows[init(17656)] = lctemparray[5];
                                            ldrNewrows[init(10255)] = lctemparray[6];
                                            if (double.TryParse(lctemparray[7], out _))
                                            {
                                                ldrNewrows[init(17681)] = lctemparray[7];
                                            }
                                            else
                                            {
                                                ldrNewrows[init(17681)] = 0;
                                                ldrNewrows[init(15810)] = init(17704);
                                            }
                                            ldrNewrows[init(17775)] = lctemparray[8];
                                            // For file type init(17786) there is no second
                                            // quantity, so that column gets init(9952) and zero.
                                            // Otherwise field 9 and numeric field 10 are stored,
                                            // and a non-numeric field 10 stores zero and sets a
                                            // failure status.
                                            if (tcFiletype == init(17786))
                                            {
                                                ldrNewrows[init(17795)] = init(9952);
                                                ldrNewrows[init(17820)] = 0;
                                            }
                                            else
                                            {
                                                ldrNewrows[init(17795)] = lctemparray[9];
                                                if (double.TryParse(lctemparray[10], out _))
                                                {
                                                    ldrNewrows[init(17820)] = lctemparray[10];
                                                }
                                                else
                                                {
                                                    ldrNewrows[init(17820)] = 0;
                                                    ldrNewrows[init(15810)] = init(17835);
                                                }
                                            }
                                            // The sequence column is the settlement number plus a
                                            // counter that starts at 1 and rises only for accepted
                                            // rows. For example, settlement 100 gives 101, 102 and
                                            // 103 to the first three accepted lines.
                                            ldrNewrows[init(13883)] = (tnSettlement + lnRowno);
                                            ldtfiledata.Rows.Add(ldrNewrows);
                                            lnRowno++;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The other format keeps a line when field 5 matches the service name,
                            // field 14 is one of four values and field 15 equals init(15972).
                            // Field 13's first two characters must also agree with the depository:
                            // the init(10364) prefix is accepted only for depository init(1170),
                            // and any other prefix only for any other depository. A field 13
                            // shorter than two characters makes Substring throw.
                            if (Convert.ToString(lctemparray[5]).Trim() == lcTicarservicename)
                            {
                                if (Convert.ToString(lctemparray[14]) == init(24713) || Convert.ToString(lctemparray[14]) == init(24722) || Convert.ToString(lctemparray[14]) == init(24731) || Convert.ToString(lctemparray[14]) == init(24740))
                                {
                                    if (Convert.ToString(lctemparray[15]) == init(15972))
                                    {
                                        if ((Convert.ToString(lctemparray[13]).Trim().Substring(0, 2) == init(10364) && tcDepository == init(1170)) ||
                                            (Convert.ToString(lctemparray[13]).Trim().Substring(0, 2) != init(10364) && tcDepository != init(1170)))
                                        {
                                            if (Convert.ToInt32(lctemparray[6]) == tnSettlement)
                                            {
                                                DataRow ldrNewrows = ldtfiledata.NewRow();
                                                ldrNewrows[init(15810)] = init(9952);
                                                ldrNewrows[init(13919)] = init(9952);
                                                // In this format several columns get fixed values,
                                                // and the depository column is derived from the
                                                // field 13 prefix instead of being read from the
                                                // file.
                                                ldrNewrows[init(17456)] = init(18480);
                                                ldrNewrows[init(13963)] = lctemparray[5];
                                                if (double.TryParse(lctemparray[6], out _))
                                                {
                                                    ldrNewrows[init(17473)] = lctemparray[6];
                                                    if (Convert.ToInt32(lctemparray[6]) != tnSettlement)
                                                    {
                                                        ldrNewrows[init(15810)] = init(17488);
                                                    }
                                                }
                                                else
                                                {
                                                    ldrNewrows[init(17473)] = 0;
                                                    ldrNewrows[init(15810)] = init(17555);
                                                }
                                                ldrNewrows[init(17622)] = init(16435);
                                                ldrNewrows[init(17641)] = lctemparray[8];
                                                ldrNewrows[init(17656)] = lctemparray[9];
                                                ldrNewrows[init(10255)] = lctemparray[7];
                                                if (double.TryParse(lctemparray[16], out _))
                                                {
                                                    ldrNewrows[init(17681)] = lctemparray[16];
                                                }
                                                else
                                                {
                                                    ldrNewrows[init(17681)] = 0;
                                                    ldrNewrows[init(15810)] = init(17704);
                                                }
                                                ldrNewrows[init(17775)] = (Convert.ToString(lctemparray[13]).Trim().Substring(0, 2) == init(10364) ? init(1170) : init(1179));
                                                ldrNewrows[init(17795)] = init(9952);
                                                ldrNewrows[init(17820)] = 0;
                                                ldrNewrows[init(13883)] = (tnSettlement + lnRowno);
                                                ldtfiledata.Rows.Add(ldrNewrows);
                                                lnRowno++;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The reader is closed and set to null here, so the later close and dispose
                    // calls do nothing on this branch.
                    if (rcbdlfiletopost != null)
                    {
                        rcbdlfiletopost.Close();
                    }
                    rcbdlfiletopost?.Dispose();
                    rcbdlfiletopost = null;
                    lnRowno = 1;
                    // Same matching as the fixed-width branch, except the company value is also
                    // written back into the file row. The matching quantity comes from the first
                    // quantity column for file type init(17786) and from the second one otherwise.
                    for (int lncnt2 = 0; lncnt2 <= ldtfiledata.Rows.Count - 1; lncnt2++)
                    {
                        DataRow[] ldtemparray = ldtIsinmast.Select(init(14081) + ldtfiledata.Rows[lncnt2][init(10255)]?.ToString() + init(3526));
                        if (ldtemparray.Length > 0)
                        {
                            DataRow ldtresult = ldtCompany.Rows.Find(new object[] { ldtemparray[0][init(14403)] });
                            if (ldtresult != null)
                            {
                                ldtfiledata.Rows[lncnt2][init(13919)] = ldtresult[init(14102)];
                                DataRow ldrMatchingEntryrow = ldtmatchingdata.NewRow();
                                ldrMatchingEntryrow[init(15982)] = lncnt2;
                                ldrMatchingEntryrow[init(10255)] = ldtfiledata.Rows[lncnt2][init(10255)];
                                ldrMatchingEntryrow[init(10204)] = ldtemparray[0][init(14403)];
                                ldrMatchingEntryrow[init(13919)] = ldtresult[init(14102)];
                                if (tcFiletype == init(17786))
                                {
                                    ldrMatchingEntryrow[init(10001)] = ldtfiledata.Rows[lncnt2][init(17681)];
                                }
                                else
                                {
                                    ldrMatchingEntryrow[init(10001)] = ldtfiledata.Rows[lncnt2][init(17820)];
                                }
                                ldrMatchingEntryrow[init(24649)] = init(9952);
                                ldtmatchingdata.Rows.Add(ldrMatchingEntryrow);
                            }
                            else
                            {
                                ldtfiledata.Rows[lncnt2][init(15810)] = ldtfiledata.Rows[lncnt2][init(15810)].ToString().Trim() + init(16269);
                            }
                        }
                        lnRowno = lnRowno + 1;
                    }
                }

                ldrIsindata = null;
                ldtSlipbook = new DataTable();
                // The slip-book table is read from the XML file. Reservations below change it only
                // in memory and in the database, and nothing is written back to the file.
                ldtSlipbook.ReadXml(tcSlipbookxmlfile);
                loOraclecommand = loLdcommon.gcConn.CreateCommand();
                loOracletransaction = null;
                string lcDemattype = init(24749);
               
                bookingnumberifzero = 0;
                lnbatchsize = 0;
                lcoutput = string.Empty;
                llFlag = false;

                // Reserves the first slip-book row for this depository, demat type and exchange
                // that still has room. Room means the counter column (init(24847)) plus the start
                // column (init(24858)) does not exceed the limit column (init(24891)). The counter
                // is incremented in memory, the batch size is read, and an update carrying the new
                // counter is committed in its own transaction.
                ldrIsindata = ldtSlipbook.Select(init(24754) + tcDepository + init(24777) + lcDemattype + init(24812) + tcExchangecode + init(3526));
                for (lncnt = 0; lncnt <= ldrIsindata.Length - 1; lncnt++)
                {
                    if (Convert.ToInt32(ldrIsindata[lncnt][init(24847)]) + Convert.ToInt32(ldrIsindata[lncnt][init(24858)]) <= Convert.ToInt32(ldrIsindata[lncnt][init(24891)]))
                    {
                        ldrIsindata[lncnt][init(24847)] = Convert.ToInt32(ldrIsindata[lncnt][init(24847)]) + 1;
                        lnbatchsize = Convert.ToInt32(ldrIsindata[lncnt][init(24920)]);
                        loOraclecommand.CommandType = CommandType.Text;
                        loOracletransaction = null;
                        loOracletransaction = loLdcommon.gcConn.BeginTransaction();
                        loOraclecommand.Transaction = loOracletransaction;
                        loOraclecommand.CommandText = init(24951);
                        loOraclecommand.CommandText += init(25109);
                        loOraclecommand.CommandText += init(25263);
                        loOraclecommand.Parameters.Clear();
                        OracleParameter Loparameter01 = loOraclecommand.Parameters.Add(init(25411), ldrIsindata[lncnt][init(24847)]);
                        OracleParameter Loparameter02 = loOraclecommand.Parameters.Add(init(10680), loLdcommon.gcFirmnumber);
                        OracleParameter Loparameter03 = loOraclecommand.Parameters.Add(init(25424), ldrIsindata[lncnt][init(13963)]);
                        OracleParameter Loparameter04 = loOraclecommand.Parameters.Add(init(25443), ldrIsindata[lncnt][init(25462)]);
                        OracleParameter Loparameter05 = loOraclecommand.Parameters.Add(init(25485), ldrIsindata[lncnt][init(25504)]);
                        OracleParameter Loparameter06 = loOraclecommand.Parameters.Add(init(25523), ldrIsindata[lncnt][init(25542)]);
                        llFlag = true;
                        loOraclecommand.ExecuteNonQuery();
                        loOracletransaction.Commit();
                        // The slip number is the start plus the incremented counter. For example,
                        // start 1000 with counter 4 passes the room check because 1004 ≤ 1010 when
                        // the limit is 1010, the counter becomes 5, and slip number 1005 is used.
                        bookingnumberifzero = Convert.ToInt32(ldrIsindata[lncnt][init(24858)]) + Convert.ToInt32(ldrIsindata[lncnt][init(24847)]);
                        lcoutput = Convert.ToString(ldrIsindata[lncnt][init(24649)]);
                        break;
                    }
                }
                // When no row has room, nothing has been written yet, and the message names the
                // depository, demat type and exchange that were searched.
                if (llFlag == false)
                {
                    loLdcommon.gcErrormessage = init(25561) + tcDepository + init(25658) + lcDemattype + init(25687) + tcExchangecode + init(9952);
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    ldtmatchingdata?.Rows.Clear();
                    ldtmatchingdata?.Dispose();
                    ldtIsinmast?.Rows.Clear();
                    ldtIsinmast?.Dispose();
                    ldtfiledata?.Rows.Clear();
                    ldtfiledata = null;
                    ldtSlipbook?.Rows.Clear();
                    ldtSlipbook = null;
                    ldtSettlement?.Rows.Clear();
                    ldtSettlement = null;
                    ldtModulevariables?.Rows.Clear();
                    ldtModulevariables = null;
                    ldtCompany?.Rows.Clear();
                    ldtCompany = null;
                    rcbdlfiletopost?.Dispose();
                    tblreturn = null;
                    return tblreturn;
                }

                // Five parallel lists hold one entry per matching row, in matching-table order.
                // They become the arrays for the array-bound statement, so they must stay equal in
                // length.
                lstisin = new List<String>();
                lsttransferqnty = new List<double>();
                lstbkseriesno = new List<String>();
                lstslipnumber = new List<int>();
                lstmsgbookingnumber = new List<String>();
                lncnt = 0;

                // Each row is stamped with the current slip number and output value before the
                // batch check. The row that reaches the batch size therefore keeps the old slip,
                // and only the rows after it get the new one.
                for (int lncnt1 = 0; lncnt1 <= ldtmatchingdata.Rows.Count - 1; lncnt1++)
                {
                    ldtmatchingdata.Rows[lncnt1][init(25716)] = bookingnumberifzero;
                    ldtmatchingdata.Rows[lncnt1][init(24649)] = lcoutput;
                    lstisin.Add(Convert.ToString(ldtmatchingdata.Rows[lncnt1][init(10204)]));
                    lsttransferqnty.Add(Convert.ToDouble(ldtmatchingdata.Rows[lncnt1][init(10001)]));
                    lstbkseriesno.Add(Convert.ToString(ldtmatchingdata.Rows[lncnt1][init(10255)]));
                    lstslipnumber.Add(Convert.ToInt32(bookingnumberifzero));
                    lstmsgbookingnumber.Add(Convert.ToString(lcoutput));
                    lncnt = lncnt + 1;
                    if (lncnt == lnbatchsize)
                    {
                        llFlag = false;
                        // The reservation repeats the first one: it uses the same filter and room
                        // test, updates the counter in memory and commits its own transaction.
                        ldrIsindata = ldtSlipbook.Select(init(24754) + tcDepository + init(24777) + lcDemattype + init(24812) + tcExchangecode + init(3526));
                        for (int lncnt2 = 0; lncnt2 <= ldrIsindata.Length - 1; lncnt2++)
                        {
                            if (Convert.ToInt32(ldrIsindata[lncnt2][init(24847)]) + Convert.ToInt32(ldrIsindata[lncnt2][init(24858)]) <= Convert.ToInt32(ldrIsindata[lncnt2][init(24891)]))
                            {
                                ldrIsindata[lncnt2][init(24847)] = Convert.ToInt32(ldrIsindata[lncnt2][init(24847)]) + 1;
                                lnbatchsize = Convert.ToInt32(ldrIsindata[lncnt2][init(24920)]);
                                loOraclecommand.CommandType = CommandType.Text;
                                loOracletransaction = null;
                                loOracletransaction = loLdcommon.gcConn.BeginTransaction();
                                loOraclecommand.Transaction = loOracletransaction;
                                loOraclecommand.CommandText = init(24951);
                                loOraclecommand.CommandText += init(25109);
                                loOraclecommand.CommandText += init(25263);
                                loOraclecommand.Parameters.Clear();
                                OracleParameter Loparameter01 = loOraclecommand.Parameters.Add(init(25411), ldrIsindata[lncnt2][init(24847)]);
                                OracleParameter Loparameter02 = loOraclecommand.Parameters.Add(init(10680), loLdcommon.gcFirmnumber);
                                OracleParameter Loparameter03 = loOraclecommand.Parameters.Add(init(25424), ldrIsindata[lncnt2][init(13963)]);
                                OracleParameter Loparameter04 = loOraclecommand.Parameters.Add(init(25443), ldrIsindata[lncnt2][init(25462)]);
                                OracleParameter Loparameter05 = loOraclecommand.Parameters.Add(init(25485), ldrIsindata[lncnt2][init(25504)]);
                                OracleParameter Loparameter06 = loOraclecommand.Parameters.Add(init(25523), ldrIsindata[lncnt2][init(25542)]);
                                llFlag = true;
                                int lnTestreturn = loOraclecommand.ExecuteNonQuery();
                                loOracletransaction.Commit();
                                bookingnumberifzero = Convert.ToInt32(ldrIsindata[lncnt2][init(24858)]) + Convert.ToInt32(ldrIsindata[lncnt2][init(24847)]);
                                lcoutput = Convert.ToString(ldrIsindata[lncnt2][init(24649)]);
                                break;
                            }
                        }
                        // If the slip book runs out part-way through, the reservations already
                        // committed stay in the database, and the method returns null without
                        // writing any matching rows.
                        if (llFlag == false)
                        {
                            loLdcommon.gcErrormessage = init(25561) + tcDepository + init(25658) + lcDemattype + init(25687) + tcExchangecode + init(9952);
                            if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                            {
                                loLdcommon.gcConn.Close();
                            }
                            ldtmatchingdata?.Rows.Clear();
                            ldtmatchingdata?.Dispose();
                            ldtIsinmast?.Rows.Clear();
                            ldtIsinmast?.Dispose();
                            ldtfiledata?.Rows.Clear();
                            ldtfiledata = null;
                            ldtSlipbook?.Rows.Clear();
                            ldtSlipbook = null;
                            ldtSettlement?.Rows.Clear();
                            ldtSettlement = null;
                            ldtModulevariables?.Rows.Clear();
                            ldtModulevariables = null;
                            ldtCompany?.Rows.Clear();
                            ldtCompany = null;
                            tblreturn = null;
                            return tblreturn;
                        }
                    }
                }
                
                // One transaction covers both statements below. It is committed after them, so an
                // exception in either one skips the commit.
                loOraclecommand.CommandType = CommandType.Text;
                loOracletransaction = loLdcommon.gcConn.BeginTransaction();
                loOraclecommand.Transaction = loOracletransaction;
              
                if (lstisin.Count > 0)
                {
                    // Runs only when there are matching rows. It first executes a statement bound
                    // to the firm, exchange, book type and settlement.
                    loOraclecommand.CommandText = init(25731);
                    loOraclecommand.CommandText += init(25879);
                    loOraclecommand.CommandText += init(26021);
                    loOraclecommand.Parameters.Clear();
                    loOraclecommand.Parameters.Add(init(10680), loLdcommon.gcFirmnumber);
                    OracleParameter loParameter01 = loOraclecommand.Parameters.Add(init(25424), tcExchangecode);
                    loOraclecommand.Parameters.Add(init(25443), tcBooktypecode);
                    OracleParameter loParameter02 = loOraclecommand.Parameters.Add(init(25485), tnSettlement);
                    int lnTestreturn = loOraclecommand.ExecuteNonQuery();
                    loOraclecommand.Parameters?.Clear();
                    lcquery = string.Empty;
                    lcquery = init(26100);
                    lcquery += init(26274);
                    // The firm, exchange, book type, settlement and execution date (formatted with
                    // init(10158)) are concatenated into the SQL text. Only the per-row values are
                    // bound.
                    lcquery += init(26375) + loLdcommon.gcFirmnumber + init(26394) + tcExchangecode + init(26394) + tcBooktypecode + init(26401) + tnSettlement.ToString() + init(26406) + tdExecutiondate.ToString(init(10158)) + init(26427);
                    lcquery += init(26464);
                    loOraclecommand.CommandText = lcquery;
                    loOraclecommand.CommandType = CommandType.Text;
                    // BindByName matches parameters by name instead of position. ArrayBindCount
                    // makes the single ExecuteNonQuery below run the statement once per list
                    // element, so 40 matching rows mean 40 executions in one round trip.
                    loOraclecommand.BindByName = true;
                    loOraclecommand.ArrayBindCount = lstisin.Count();

                    // The first two arrays are bound as fixed-length Char values of 10 and 12
                    // characters.
                    OracleParameter loOracleparameterisin = new OracleParameter(init(26581), OracleDbType.Char, 10, ParameterDirection.Input);
                    OracleParameter loOracleparameterbksrslno = new OracleParameter(init(26606), OracleDbType.Char, 12, ParameterDirection.Input);
                    OracleParameter loOracleparametertransferqnty = new OracleParameter(init(26629), OracleDbType.Double);
                    OracleParameter loOracleparameterslipnumber = new OracleParameter(init(26652), OracleDbType.NChar);
                    OracleParameter loOracleparametermsgbookingnumber = new OracleParameter(init(26671), OracleDbType.Char);

                    loOracleparameterisin.Value = (lstisin.ToArray());
                    loOracleparameterbksrslno.Value = (lstbkseriesno.ToArray());
                    loOracleparametertransferqnty.Value = (lsttransferqnty.ToArray());
                    loOracleparameterslipnumber.Value = (lstslipnumber.ToArray());
                    loOracleparametermsgbookingnumber.Value = (lstmsgbookingnumber.ToArray());

                    loOraclecommand.Parameters.Clear();
                    loOraclecommand.Parameters.Add(loOracleparameterisin);
                    loOraclecommand.Parameters.Add(loOracleparameterbksrslno);
                    loOraclecommand.Parameters.Add(loOracleparametertransferqnty);
                    loOraclecommand.Parameters.Add(loOracleparameterslipnumber);
                    loOraclecommand.Parameters.Add(loOracleparametermsgbookingnumber);

                    lnTestreturn = loOraclecommand.ExecuteNonQuery();
                    loOraclecommand.Parameters?.Clear();
                    loOracleparameterisin?.Dispose();
                    loOracleparameterbksrslno?.Dispose();
                    loOracleparametertransferqnty?.Dispose();
                    loOracleparameterslipnumber?.Dispose();
                    loOracleparametermsgbookingnumber?.Dispose();
                }
                lstisin?.Clear();
                lsttransferqnty?.Clear();
                lstbkseriesno?.Clear();
                lstslipnumber?.Clear();
                lstmsgbookingnumber?.Clear();
                lstisin = null;
                lsttransferqnty = null;
                lstbkseriesno = null;
                lstslipnumber = null;
                lstmsgbookingnumber = null;
                // A transaction always exists at this point, so the commit also runs when there
                // were no matching rows.
                if (loOracletransaction != null)
                {
                    loOracletransaction.Commit();
                }
                if (rcbdlfiletopost != null)
                {
                    rcbdlfiletopost.Close();
                }

                // The count is of parsed file rows, not matching rows. For example, 25 parsed
                // lines of which 20 matched give a message ending in 25.
                loLdcommon.gcErrormessage = init(9527) + ldtfiledata.Rows.Count;
                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }

                // Copy gives the caller independent tables, so the clearing and disposal that
                // follow do not empty the returned results.
                tblNotpltopl = ldtmatchingdata.Copy();
                tblreturn = ldtfiledata.Copy();
                ldtmatchingdata?.Rows.Clear();
                ldtmatchingdata?.Dispose();
                ldtIsinmast?.Rows.Clear();
                ldtIsinmast?.Dispose();
                ldtfiledata?.Rows.Clear();
                ldtfiledata = null;
                ldtSettlement?.Rows.Clear();
                ldtSettlement = null;
                ldtModulevariables?.Rows.Clear();
                ldtModulevariables = null;
                ldtSlipbook?.Rows.Clear();
                ldtSlipbook = null;
                ldtCompany?.Rows.Clear();
                ldtCompany = null;
                rcbdlfiletopost?.Dispose();
                rcbdlfiletopost = null;
                loOracletransaction?.Dispose();
                loOracletransaction = null;
                loOraclecommand.Parameters?.Clear();
                loOraclecommand?.Dispose();
                loOraclecommand = null;

                return tblreturn;
            }
            catch (Exception ldaexception)
            {
                // Tries to pull a line number from the stack trace. When pattern init(9534)
                // matches past the first character, the text six characters after marker
                // init(9545) is converted; otherwise the line number stays 0.
                int lnline = 0;
                if (Regex.IsMatch(ldaexception.StackTrace, init(9534)))
                {
                    if ((Regex.Match(ldaexception.StackTrace, init(9534)).Index) > 0)
                    {
                        lnline = Convert.ToInt32(ldaexception.StackTrace.Substring(ldaexception.StackTrace.IndexOf(init(9545), 0) + 6));
                    }
                }
                
                loLdcommon.gcErrormessage = init(9558) + ldaexception.Message + Environment.NewLine + init(9605) + MethodBase.GetCurrentMethod().Name + init(9624) + lnline.ToString();
                // The log entry carries the last query text that was built, joined with the
                // exchange operation, to help locate the failing step.
                loLdcommon.WriteToErrorLog(MethodBase.GetCurrentMethod().Name, ldaexception.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, lcquery + init(26690) + tcExchangeOperation);
                if (rcbdlfiletopost != null)
                {
                    rcbdlfiletopost.Close();
                }
                rcbdlfiletopost?.Dispose();
                
                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }

                // tcFiletoimport and the return value are null on failure, and tblNotpltopl keeps
                // whatever it held when the exception happened.
                tcFiletoimport = null; tblreturn = null;
                return tblreturn;
            }
            finally
            {
                // Runs after every return inside the try, success included. The adapter and
                // connection are disposed and gcConn is set to null, so the caller's loLdcommon
                // needs a new connection before it can be used again.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }
        }
    }
}
