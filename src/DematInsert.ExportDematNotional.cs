/*
 * Writes fixed-width text export files from the rows of an XML file, one detail line per row under
 * a header line, and returns the paths it wrote through tblFilename. It first checks the XML and
 * loads the batch fields for the DP code and group code pair. It then loads exchange parameters
 * through loLdAddon and resolves the output folder, all over loLdcommon's shared connection and
 * data adapter. One of four layouts is then chosen: tnTransnet with NSDL, tnTransnet with another
 * depository, tnDirectexport equal to 1, or a default layout. It returns "00" on success and null
 * on failure with gcErrormessage set, and the finally block always leaves loLdcommon.gcConn null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Ldcommon;
using LdAddon;
using BLL;
using Initconnect;
namespace DematInsertion
{
    public partial class DematInsert : BLL.BllDisposable
    {
        /// <summary>
        /// Returns "00" when the export finishes and null on any failure, with the reason left in
        /// loLdcommon.gcErrormessage. tblFilename is null when the method returns before the
        /// filename query runs. Otherwise it holds the rows from that query followed by one row per
        /// file written. tcDpCode must be at least 8 characters, because characters 3 to 8 are cut
        /// out for every file name and header. tnCommonFileformat is not read in this method.
        /// </summary>
        public string ExportDematNotional(Ldcommon.ldclasslibrary loLdcommon,
           LdAddon.ldclasslibrary loLdAddon, string tcFilepath, string tcDpc9XmlFile,
                        DateTime tdExecutiondate, int tnDirectexport,
           int tnTransnet, int tnSettlementPocket,
                            string tcDepository, string tcOperation,
                                 string tcExchangecode, int tnSettlement,
           string tcGroupCode, string tcDpCode, out DataTable tblFilename,int tnCommonFileformat)
        {
           // Declared outside the try so the catch block can still close a file that was half
           // written when an exception is thrown.
           StreamWriter sw = null;

            tblFilename = null;
            string lcQuery = null;
            System.Data.DataTable tblDpc9 = new System.Data.DataTable();

            // Starts as the XML row count and is used as the record count in headers. On the NSDL
            // path it is reset to the count held by each split file.
            double lnTotalnsdlholding = 0;
            string tcFullPath = null;
            System.Data.DataTable tblExchparam = new System.Data.DataTable();
            int i = 0;
            double ldSumOfQty = 0;
            string lcSettNo = null;
            string lcDelRefDate = null;
            string lcFilePath = null;
            string lcTotalDepTrn = null;
            string lcAddOn = null;
            string lcTradeno = null;
            string lcExchange = null;
            string lcRefno = null;
            string lcAcsCheme = null;
            string strLastDelRefNo = null;
            string lcStatementRac = null;
            string lcCMBPID = null;
            string lcDpid = null;
            string lcDpid9 = null;
            string lcTransType = null;
            string lcF20sumOfQty = null;
            string lcSdshioldingFrom = null;
            string lcTransFrom = null;
            int iNoOfFileCreation = 0;
            string lcFileCount = null;
            try
            {
                lcQuery = string.Empty;



                // Each early exit below follows the same pattern: set gcErrormessage, close the
                // connection if it is open, and return null. The finally block then disposes the
                // connection anyway.
                if ((System.IO.File.Exists(tcDpc9XmlFile) == false))
                {
                    loLdcommon.gcErrormessage = "File Doesn't Exists!!!!" + tcDpc9XmlFile + " Generation List Is Empty !!!!";
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }


                tblDpc9 = new System.Data.DataTable();
                // The XML supplies the detail rows. Columns read later include totalholding,
                // clientid, executiondate and isincode. An empty table ends the export here with a
                // null return.
                tblDpc9.ReadXml(tcDpc9XmlFile);
                if (tblDpc9.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "File Doesn't Exists!!!!";
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }
                tblFilename = new System.Data.DataTable();
                // This query only gives tblFilename its DPID and FILEPATH columns and any existing
                // rows. Every generated file is added after those rows as a new row with only
                // FILEPATH set.
                lcQuery = "Select dpid, '' as filepath from trn_dpslaves where entityclass='BEN' and operationtype=18001 and substr(dpid,1,2)=12";
                loLdcommon.moDataadapter = new Oracle.ManagedDataAccess.Client.OracleDataAdapter(lcQuery, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(tblFilename);

                lcQuery = string.Empty;

                System.Data.DataTable tblDpIdfields = new System.Data.DataTable();

                lcQuery += " SELECT a.dpid as dpid,a.accounttype as accounttype,a.clientid as clientid, ";
                lcQuery += " a.ccscheme as ccscheme,a.cmbpid as cmbpid,a.acscheme as acscheme ,";
                lcQuery += " trim(a.exchangecode)  AS exchangecode,a.executiondate as executiondate, ";
                lcQuery += " a.entrydate  as entrydate , b.filefield1 as filefield1, b.filefield2 as filefield2, ";
                lcQuery += " b.filefield3 as filefield3,a.category as category";
                lcQuery += "  FROM  trn_dpslaves a left join trn_dpbatches b on a.dpid=b.dpid And a.clientid=b.clientid ";
                lcQuery += " Where a.dpid    = :dpid";
                lcQuery += " And   a.clientid= :clientid";

                // BindByName makes the ":dpid" and ":clientid" placeholders match by name rather
                // than by position. The dpid value is taken from tcDpCode and clientid from
                // tcGroupCode.
                Oracle.ManagedDataAccess.Client.OracleCommand loCommand = new Oracle.ManagedDataAccess.Client.OracleCommand(lcQuery, loLdcommon.gcConn);
                loCommand.BindByName = true;
                loCommand.Parameters.Add(new Oracle.ManagedDataAccess.Client.OracleParameter("dpid", tcDpCode.Trim()));
                loCommand.Parameters.Add(new Oracle.ManagedDataAccess.Client.OracleParameter("clientid", tcGroupCode.Trim()));
                loLdcommon.moDataadapter = new Oracle.ManagedDataAccess.Client.OracleDataAdapter(loCommand);
                loLdcommon.moDataadapter.Fill(tblDpIdfields);
                // With no trn_dpslaves row for this DP code and client pair, there are no
                // filefield values to build trade numbers from, so the export stops.
                if (tblDpIdfields.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "Data Not found please try again";
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }


                lnTotalnsdlholding = tblDpc9.Rows.Count;
                tcFullPath = null;
                // A blank or whitespace-only path falls back to the user's temp folder. Any other
                // path is trimmed and used as given.
                if (string.IsNullOrWhiteSpace(tcFilepath))
                {
                    tcFullPath = Path.GetTempPath();
                }
                else
                {
                    tcFullPath = tcFilepath.Trim();
                }

                if (loLdcommon.Createdirectory(tcFullPath) == false)
                {
                    loLdcommon.gcErrormessage = "Unable to Create Folder in the give path";
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }


                tblExchparam = new System.Data.DataTable();

                tblExchparam = loLdAddon.getExchangeparameter(1, 0, string.Empty, string.Empty, "Dummy", string.Empty, tcExchangecode, tcOperation, loLdcommon);
                // Continues only when getExchangeparameter has left gcErrormessage starting with
                // "OK". A null or one-character message makes Substring throw, which sends control
                // to the catch block.
                if ((loLdcommon.gcErrormessage.Substring(0, 2) != "OK"))
                {
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }
                i = 0;
                ldSumOfQty = 0;
                lcSettNo = string.Empty;
                lcDelRefDate = string.Empty;
                lcFilePath = string.Empty;
                lcTotalDepTrn = string.Empty;
                lcAddOn = string.Empty;
                lcTradeno = string.Empty;
                lcExchange = string.Empty;
                lcRefno = string.Empty;
                lcAcsCheme = string.Empty;
                strLastDelRefNo = string.Empty;
                lcStatementRac = string.Empty;
                lcCMBPID = string.Empty;
                lcDpid = string.Empty;
                lcDpid9 = string.Empty;
                lcTransType = string.Empty;
                lcF20sumOfQty = string.Empty;
                lcSdshioldingFrom = string.Empty;
                lcTransFrom = string.Empty;

                // Only the first exchange-parameter row is used, and its values are shared by
                // every file and line below. An empty table throws here and is handled by the
                // catch block.
                lcExchange = System.Convert.ToString(tblExchparam.Rows[0]["dpid"]).Trim();
                lcCMBPID = System.Convert.ToString(tblExchparam.Rows[0]["cmbpid"]).Trim();
                lcDpid = System.Convert.ToString(tblExchparam.Rows[0]["filefield3"]).Trim();
                lcDpid9 = System.Convert.ToString(tblExchparam.Rows[0]["entrydate"]).Trim();

                // tnTransnet takes priority over tnDirectexport. The default layout runs only when
                // neither flag equals 1.
                if (tnTransnet == 1)
                {
                    if (tcDepository == "NSDL")
                    {

                        // This loop leaves the count at the number of rows, at most 75, which the
                        // first NSDL file holds.
                        if (lnTotalnsdlholding != 0)
                        {
                            lnTotalnsdlholding = 0;
                            do
                            {
                                lnTotalnsdlholding++;

                            } while (!(lnTotalnsdlholding >= 75 || lnTotalnsdlholding >= tblDpc9.Rows.Count));
                        }

                        // The comparison uses the trimmed operation name. For a settlement of 6 or
                        // more digits, its last four digits are parsed as a number. For example,
                        // 1234567 becomes "4567", and PadLeft(3) keeps all four digits. Unlike the
                        // other layouts, only characters 3 and 4 of gcFinancialyear come before
                        // the number here.
                        if (tcOperation.Trim() == "DBFR")
                        {
                            if (System.Convert.ToString(tnSettlement).Trim().Length >= 6)
                            {

                                int setno = System.Convert.ToInt32(System.Convert.ToString(tnSettlement).Substring(System.Convert.ToString(tnSettlement).Length - 4));
                                lcSettNo = loLdcommon.gcFinancialyear.Substring(2, 2) + setno.ToString().PadLeft(3, '0');

                            }

                            else
                            {
                                lcSettNo = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2) + tnSettlement.ToString().PadLeft(3, '0');
                            }
                        }
                        else
                        {
                            // Any operation other than DBFR uses the settlement number unchanged,
                            // for example 45 stays "45".
                            lcSettNo = System.Convert.ToString(tnSettlement);
                        }


                        lcDelRefDate = tdExecutiondate.ToString("yyyyMMdd");
                        iNoOfFileCreation = 1;

                        lcFileCount = Convert.ToString(iNoOfFileCreation).PadLeft(3, '0');

                        // Files are named "D." plus characters 3 to 8 of tcDpCode plus a
                        // three-digit sequence. A DP code of "XX123456" therefore gives
                        // "D.123456.001". The folder and name are joined with a backslash.
                        lcFilePath = tcFullPath + @"\" + "D." + tcDpCode.Substring(2, 6) + "." + lcFileCount;
                        lcTotalDepTrn = System.Convert.ToString(lnTotalnsdlholding);
                        lcTotalDepTrn = lcTotalDepTrn.PadLeft(8, '0');

                        DataRow dr = tblFilename.NewRow();
                        dr["FILEPATH"] = lcFilePath;
                        tblFilename.Rows.Add(dr);
                        sw = new System.IO.StreamWriter(lcFilePath);

                        // The header carries the row count of this file twice, padded to 8 digits,
                        // around a literal "1", and ends with the execution date as yyyyMMdd. For
                        // example, 40 rows give "00000040".
                        sw.WriteLine("28" + lcDpid + lcDpid9 + lcTotalDepTrn + "1" + lcTotalDepTrn + lcDelRefDate);
                        i = 1;
                        for (int tblrow = 0; tblrow <= tblDpc9.Rows.Count - 1; tblrow++)
                        {
                            lcAddOn = "99";
                            lcTradeno = "T";

                            // The trade number defaults to "T". For DBFR and DBTF it is built from
                            // filefield1 to filefield3 of the first batch row, followed by the
                            // settlement part. DBFR uses financial-year characters plus the
                            // settlement padded to 3, and DBTF appends the settlement as it is.
                            switch (tcOperation.Trim())
                            {
                                case "DBFR":
                                    lcTradeno = System.Convert.ToString(tblDpIdfields.Rows[0]["filefield1"]) + System.Convert.ToString(tblDpIdfields.Rows[0]["filefield2"]) + System.Convert.ToString(tblDpIdfields.Rows[0]["filefield3"]) + loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2) + tnSettlement.ToString().PadLeft(3, '0');
                                    break;
                                case "DBTF":
                                    lcTradeno = System.Convert.ToString(tblDpIdfields.Rows[0]["filefield1"]) + System.Convert.ToString(tblDpIdfields.Rows[0]["filefield2"]) + System.Convert.ToString(tblDpIdfields.Rows[0]["filefield3"]) + tnSettlement.ToString().Trim();
                                    break;
                            }
                            lcExchange = lcExchange.PadRight(8, ' ');

                            lcRefno = System.Convert.ToString(tblDpc9.Rows[tblrow]["totalholding"]);
                            lcRefno = lcRefno.PadLeft(12, '0');
                            strLastDelRefNo = System.Convert.ToString(tblDpc9.Rows[tblrow]["executiondate"]).Trim();
                            lcStatementRac = System.Convert.ToString(tblDpc9.Rows[tblrow]["clientid"]).Trim();

                            lcAcsCheme = lcStatementRac.PadRight(16, ' ');
                            lcSdshioldingFrom = i.ToString().Trim();
                            lcSdshioldingFrom = lcSdshioldingFrom.PadRight(10, ' ');
                            lcTransFrom = i.ToString().Trim();
                            lcTransFrom = lcSdshioldingFrom.PadRight(10, ' ');
                            // Each detail line holds the two-digit sequence within the file, the
                            // trade number, CMBPID, date, client id and holding padded to 12
                            // zeros. It then has eight zeros and the trade number a second time.
                            sw.WriteLine("30" + i.ToString().PadLeft(2, '0') + lcTradeno + lcCMBPID + lcDelRefDate + System.Convert.ToString(tblDpc9.Rows[tblrow]["clientid"]).Trim() + lcRefno + "00000000" + lcTradeno);

                            i = i + 1;
                            // After the 75th detail line, when rows remain, the current file is
                            // closed and the next numbered file is opened with its own header.
                            if (i > 75 && tblrow < tblDpc9.Rows.Count - 1)
                            {
                                sw.Close();
                                // The next header counts the rows after this one, at most 75, and
                                // the sequence starts again at 01.
                                lnTotalnsdlholding = Math.Min(75, tblDpc9.Rows.Count - 1 - tblrow);
                                i = 1;
                                iNoOfFileCreation = iNoOfFileCreation + 1;
                                lcFileCount = System.Convert.ToString(iNoOfFileCreation).PadLeft(3, '0');
                                lcFilePath = tcFullPath + @"\" + "D." + tcDpCode.Substring(2, 6) + "." + lcFileCount;
                                lcTotalDepTrn = System.Convert.ToString(lnTotalnsdlholding).Trim();
                                lcTotalDepTrn = lcTotalDepTrn.PadLeft(8, '0');
                                DataRow dr1 = tblFilename.NewRow();
                                dr1["FILEPATH"] = lcFilePath;
                                tblFilename.Rows.Add(dr1);
                                sw = new System.IO.StreamWriter(lcFilePath);
                                sw.WriteLine("28" + lcDpid + lcDpid9 + lcTotalDepTrn + "1" + lcTotalDepTrn + lcDelRefDate);
                            }
                        }
                        if (!(sw == null))
                        { sw.Close(); }

                    }
                    else
                    {
                        // This layout writes a file only for DBFR with at least one row. For any
                        // other operation nothing is written, yet the method still returns "00".
                        if (lnTotalnsdlholding != 0)
                        {
                            ldSumOfQty = System.Convert.ToDouble(tblDpc9.Compute("Sum(totalholding)", ""));

                            // Here the operation is compared without trimming. Both settlement
                            // forms put characters 3 and 4 and the last two characters of
                            // gcFinancialyear before the three-digit padded number. A
                            // gcFinancialyear shorter than 4 characters makes Substring throw.
                            if (tcOperation == "DBFR")
                            {
                                if (System.Convert.ToString(tnSettlement).Trim().Length >= 6)
                                {


                                    int lnstno = System.Convert.ToInt32(System.Convert.ToString(tnSettlement).Trim().Substring(System.Convert.ToString(tnSettlement).Length - 4));
                                    lcSettNo = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2) + lnstno.ToString().PadLeft(3, '0');

                                }

                                else
                                {
                                    lcSettNo = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2) + tnSettlement.ToString().PadLeft(3, '0');
                                }

                                lcDelRefDate = tdExecutiondate.ToString("yyyyMMdd");
                                // The file name ends with a dot and has no sequence number. Only
                                // one file is written on this path, however many rows there are.
                                lcFilePath = tcFullPath + @"\" + "D." + tcDpCode.Substring(2, 6) + ".";
                                DataRow dr = tblFilename.NewRow();
                                dr["FILEPATH"] = lcFilePath;
                                tblFilename.Rows.Add(dr);
                                sw = new System.IO.StreamWriter(lcFilePath);
                                // Both count fields of this header carry the row count padded to 8.
                                lcTotalDepTrn = System.Convert.ToString(lnTotalnsdlholding).PadLeft(8, '0');
                                sw.WriteLine("28" + lcDpid + lcTotalDepTrn + "300" + lcTotalDepTrn + lcDelRefDate);
                                i = 1;
                                // Client ids must parse as Int32. A non-numeric or overlong value
                                // throws and ends in the catch block. The first row's client id is
                                // kept for the leading fields of every line.
                                int lnFirstClient = System.Convert.ToInt32(tblDpc9.Rows[0]["clientid"]);
                                int lnPreviousClient = lnFirstClient;
                                for (int tblrow = 0; tblrow <= tblDpc9.Rows.Count - 1; tblrow++)
                                {
                                    // The sequence restarts at 1 on every row whose client differs
                                    // from the previous row's client, and keeps counting up on rows
                                    // of the same client.
                                    if (System.Convert.ToInt32(tblDpc9.Rows[tblrow]["clientid"]) != lnPreviousClient)
                                    {
                                        // Worked example: client ids 5, 5, 7, 7, 7 give sequence
                                        // numbers 1, 2, 1, 2, 3.
                                        i = 1;
                                        lnPreviousClient = System.Convert.ToInt32(tblDpc9.Rows[tblrow]["clientid"]);
                                    }
                                    lcAddOn = "99";
                                    // Every branch of this chain sets lcAddOn to an empty string,
                                    // so the "99" assigned above never reaches a line written on
                                    // this path.
                                    if (tcGroupCode == "SC")
                                    {
                                        lcAddOn = "";
                                    }
                                    else if (tcGroupCode == "")
                                    {
                                        lcAddOn = "";
                                    }
                                    else if (tcGroupCode == "IB")
                                    {
                                        lcAddOn = "";
                                    }
                                    else if (tcGroupCode == "")
                                    {
                                        lcAddOn = "";
                                    }
                                    else if (tcGroupCode == "DA")
                                    {
                                        lcAddOn = "";
                                    }
                                    else
                                    {
                                        lcAddOn = "";
                                    }
                                    lcRefno = System.Convert.ToString(tblDpc9.Rows[tblrow]["totalholding"]);
                                    lcRefno = lcRefno.PadLeft(12, '0');
                                    // The first client id appears padded to 12 and then unpadded,
                                    // and the sequence appears padded to 2 and then raw. For
                                    // example, first client 42 with sequence 3 starts with
                                    // "000000000042" "42" "03" "3". The settlement number is then
                                    // written twice, before CMBPID, the row's client, holding and
                                    // date.
                                    sw.WriteLine("90" + lnFirstClient.ToString().PadLeft(12, '0') + System.Convert.ToString(lnFirstClient) + i.ToString().PadLeft(2, '0') + System.Convert.ToString(i).Trim() + lcSettNo + lcAddOn + lcSettNo + lcAddOn + lcCMBPID + System.Convert.ToString(tblDpc9.Rows[tblrow]["clientid"]).Trim() + lcRefno + "00000000" + lcDelRefDate);
                                    i = i + 1;

                                }
                                if (!(sw == null))
                                { sw.Close(); }
                            }
                        }
                    }
                }

                else if (tnDirectexport == 1)
                {

                    System.Data.DataTable tblrefno = new System.Data.DataTable();
                    lcQuery = string.Empty;

                    // The counter is only read here, not advanced. When mst_counters has no row
                    // for this type, lcCounter stays empty and the file name ends with a dot.
                    lcQuery += " select lastupdno from mst_counters where countertype=17001";
                    string lcCounter = string.Empty;
                    loLdcommon.moDataadapter = new Oracle.ManagedDataAccess.Client.OracleDataAdapter(lcQuery, loLdcommon.gcConn);
                    loLdcommon.moDataadapter.Fill(tblrefno);

                    if (tblrefno.Rows.Count > 0)
                    {
                        // The value goes through double before it is padded to 5. For example, 42
                        // becomes "00042".
                        lcCounter = System.Convert.ToString(Convert.ToDouble(tblrefno.Rows[0]["lastupdno"])).Trim();
                        lcCounter = lcCounter.PadLeft(5, '0');
                    }


                    if (tcOperation.Trim() == "DBFR")
                    {
                        if (System.Convert.ToString(tnSettlement).Trim().Length >= 6)
                        {
                            int setno = System.Convert.ToInt32(System.Convert.ToString(tnSettlement).Trim().Substring(System.Convert.ToString(tnSettlement).Length - 4));
                            lcSettNo = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2) + setno.ToString().PadLeft(3, '0');

                        }

                        else
                        {
                            lcSettNo = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2) + tnSettlement.ToString().PadLeft(3, '0');
                        }
                    }
                    else
                    {
                        lcSettNo = System.Convert.ToString(tnSettlement);
                    }

                    // This branch is reached only when tnDirectexport is 1, so the transaction
                    // type is always "AUTO" here.
                    lcTransType = tnDirectexport == 1 ? "AUTO" : "";
                    // The date is in MMddyy form in this layout. It is used both in the file name,
                    // between the DP code part and the counter, and in every line.
                    lcDelRefDate = tdExecutiondate.ToString("MMddyy");
                    lcFilePath = tcFullPath + @"\" + "D." + tcDpCode.Substring(2, 6) + "." + lcDelRefDate + "." + lcCounter;
                    DataRow dr = tblFilename.NewRow();
                    dr["FILEPATH"] = lcFilePath;
                    tblFilename.Rows.Add(dr);
                    sw = new System.IO.StreamWriter(lcFilePath);
                    lcTotalDepTrn = System.Convert.ToString(lnTotalnsdlholding);
                    lcTotalDepTrn = lcTotalDepTrn.PadLeft(6, '0');
                    // The header is the six DP code characters, ten spaces, the row count padded
                    // to 6, the counter, the date and "AUTO".
                    sw.WriteLine(tcDpCode.Substring(2, 6) + "          " + lcTotalDepTrn + lcCounter + lcDelRefDate + lcTransType);
                    for (int tblrow = 0; tblrow <= tblDpc9.Rows.Count - 1; tblrow++)
                    {
                        lcAddOn = "99";
                        lcTradeno = "T";
                        switch (tcOperation.Trim())
                        {
                            case "DBFR":
                                lcTradeno = System.Convert.ToString(tblDpIdfields.Rows[0]["filefield1"]) + System.Convert.ToString(tblDpIdfields.Rows[0]["filefield2"]) + System.Convert.ToString(tblDpIdfields.Rows[0]["filefield3"]) + loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2) + tnSettlement.ToString().PadLeft(3, '0');
                                break;
                            case "DBTF":
                                lcTradeno = System.Convert.ToString(tblDpIdfields.Rows[0]["filefield1"]) + System.Convert.ToString(tblDpIdfields.Rows[0]["filefield2"]) + System.Convert.ToString(tblDpIdfields.Rows[0]["filefield3"]) + tnSettlement.ToString().Trim();
                                break;
                        }
                        lcExchange = System.Convert.ToString(tblExchparam.Rows[0]["cmbpid"]);
                        lcRefno = System.Convert.ToString(tblDpc9.Rows[tblrow]["totalholding"]).PadLeft(12, '0');
                        // When isincode is blank, the scheme field is the client id padded right
                        // to 16. Otherwise it is the isincode followed by the client id
                        // zero-padded to 12. For example, "AB12" with "345" gives
                        // "AB12000000000345". PadRight never shortens a value longer than 16.
                        strLastDelRefNo = System.Convert.ToString(tblDpc9.Rows[tblrow]["isincode"]);
                        lcStatementRac = System.Convert.ToString(tblDpc9.Rows[tblrow]["clientid"]);
                        lcAcsCheme = string.Empty;
                        if (string.IsNullOrWhiteSpace(strLastDelRefNo))
                        {
                            lcAcsCheme = lcStatementRac;
                            lcAcsCheme = lcAcsCheme.PadRight(16, ' ');
                        }
                        else
                        {
                            lcAcsCheme = strLastDelRefNo + lcStatementRac.PadLeft(12, '0');
                            lcAcsCheme = lcAcsCheme.PadRight(16, ' ');
                        }
                        DataTable tblS20record = new DataTable();
                        lcQuery = string.Empty;
                        // The same query runs again for every detail row. Only its first row's
                        // isinshortname is used, and it must parse as a double. An empty result or
                        // a non-numeric value throws and ends in the catch block.
                        lcQuery += " select isinshortname from mst_security where exchangecode='CDSL'";
                        loLdcommon.moDataadapter = new Oracle.ManagedDataAccess.Client.OracleDataAdapter(lcQuery, loLdcommon.gcConn);
                        loLdcommon.moDataadapter.Fill(tblS20record);
                        string lcDemat = string.Empty;

                        // The user id is cut to its first 12 characters. It is written twice into
                        // lines for rows that carry an isincode.
                        if (loLdcommon.gcUserid.Trim().Length > 12)
                        {
                            lcDemat = loLdcommon.gcUserid.Trim().Substring(0, 12);
                        }
                        else
                        {
                            lcDemat = loLdcommon.gcUserid.Trim();
                        }
                        if (string.IsNullOrWhiteSpace(strLastDelRefNo))
                        {
                            // When tnSettlementPocket is 1 the trade number fills the settlement
                            // field. Otherwise "99" followed by the settlement number is used.
                            // Rows with an isincode also append the scheme field, the user id
                            // twice and "AUTO", separated by slashes.
                            sw.WriteLine("11" + Convert.ToDouble(tblS20record.Rows[0]["isinshortname"]).ToString() + "C" + lcDelRefDate + lcDpid + lcDpid9 + Convert.ToString(tblDpc9.Rows[tblrow]["clientid"]).Trim() + lcRefno + "00000000" + lcCMBPID.PadRight(8, ' ').Substring(0, 8) + (tnSettlementPocket == 1 ? lcTradeno : lcAddOn + lcSettNo) + lcAcsCheme.Trim() + lcTradeno.Trim() + lcTransType);
                        }
                        else
                        {
                            sw.WriteLine("11" + Convert.ToDouble(tblS20record.Rows[0]["isinshortname"]).ToString() + "C" + lcDelRefDate + lcDpid + lcDpid9 + Convert.ToString(tblDpc9.Rows[tblrow]["clientid"]).Trim() + lcRefno + "00000000" + lcCMBPID.PadRight(8, ' ').Substring(0, 8) + (tnSettlementPocket == 1 ? lcTradeno : lcAddOn + lcSettNo) + lcAcsCheme.Trim() + lcTradeno.Trim() + lcAcsCheme.Trim() + @"/" + lcDemat + @"/" + lcDemat + @"/" + lcTransType);
                        }
                        tblS20record?.Rows?.Clear();
                        tblS20record?.Dispose();
                    }
                    tblrefno?.Rows?.Clear();
                    tblrefno?.Dispose();


                    if (!(sw == null))
                    { sw.Close(); }
                }
                else
                {
                    // This layout is reached when neither tnTransnet nor tnDirectexport equals 1.
                    // It writes nothing when the XML has no rows.
                    if (lnTotalnsdlholding != 0)
                    {
                        ldSumOfQty = System.Convert.ToDouble(tblDpc9.Compute("Sum(totalholding)", ""));

                        if (tcOperation == "DBFR")
                        {
                            if (System.Convert.ToString(tnSettlement).Trim().Length >= 6)
                            {

                                int lnstno = System.Convert.ToInt32(System.Convert.ToString(tnSettlement).Trim().Substring(System.Convert.ToString(tnSettlement).Length - 4));
                                lcSettNo = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2) + lnstno.ToString().PadLeft(3, '0');

                            }

                            else
                            {
                                lcSettNo = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2) + tnSettlement.ToString().PadLeft(3, '0');
                            }
                        }
                        else
                        {
                            lcSettNo = System.Convert.ToString(tnSettlement);
                        }

                        lcTransType = tnDirectexport == 1 ? "AUTO" : "";
                        lcDelRefDate = tdExecutiondate.ToString("yyyyMMdd");
                        lcFilePath = tcFullPath + @"\" + "D." + tcDpCode.Substring(2, 6) + ".";
                        lcTotalDepTrn = System.Convert.ToString(lnTotalnsdlholding).Trim();
                        lcTotalDepTrn = lcTotalDepTrn.PadLeft(6, '0');
                        // The header total is the sum of totalholding, padded to 13 digits. For
                        // example, a sum of 1500 gives "0000000001500". It follows the row count
                        // padded to 6 and eight zeros.
                        lcF20sumOfQty = System.Convert.ToString(ldSumOfQty).Trim();
                        lcF20sumOfQty = lcF20sumOfQty.PadLeft(13, '0');
                        DataRow dr = tblFilename.NewRow();
                        dr["FILEPATH"] = lcFilePath;
                        tblFilename.Rows.Add(dr);
                        sw = new System.IO.StreamWriter(lcFilePath);
                        if (tnDirectexport == 0)
                        {
                            sw.WriteLine(lcTotalDepTrn + lcF20sumOfQty + "00000000" + lcTransType);
                        }
                        else
                        {
                            sw.WriteLine(lcTotalDepTrn + lcF20sumOfQty + "00000000" + lcTransType);
                        }

                        i = 1;

                        for (int tblrow = 0; tblrow <= tblDpc9.Rows.Count - 1; tblrow++)
                        {
                            lcAddOn = "99";
                            lcTradeno = "T";
                            // Unlike the other layouts, this switch compares the untrimmed
                            // operation name. It also builds a trade number for DBTT in the same
                            // way as DBTF.
                            switch (tcOperation)
                            {
                                case "DBFR":
                                    lcTradeno = System.Convert.ToString(tblDpIdfields.Rows[0]["filefield1"]) + System.Convert.ToString(tblDpIdfields.Rows[0]["filefield2"]) + System.Convert.ToString(tblDpIdfields.Rows[0]["filefield3"]) + loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2) + tnSettlement.ToString().PadLeft(3, '0');
                                    break;
                                case "DBTF":
                                    lcTradeno = System.Convert.ToString(tblDpIdfields.Rows[0]["filefield1"]) + System.Convert.ToString(tblDpIdfields.Rows[0]["filefield2"]) + System.Convert.ToString(tblDpIdfields.Rows[0]["filefield3"]) + tnSettlement.ToString().Trim();
                                    break;
                                case "DBTT":
                                    lcTradeno = System.Convert.ToString(tblDpIdfields.Rows[0]["filefield1"]) + System.Convert.ToString(tblDpIdfields.Rows[0]["filefield2"]) + System.Convert.ToString(tblDpIdfields.Rows[0]["filefield3"]) + tnSettlement.ToString().Trim();
                                    break;
                            }

                            lcExchange = System.Convert.ToString(tblExchparam.Rows[0]["cmbpid"]);
                            lcExchange = lcExchange.PadRight(8, ' ');
                            lcRefno = System.Convert.ToString(tblDpc9.Rows[tblrow]["totalholding"]);
                            lcRefno = lcRefno.PadLeft(12, '0');
                            // lcStatementRac is never assigned on this path, so this field is
                            // always 16 spaces.
                            lcAcsCheme = lcStatementRac.PadRight(16, ' ');
                            // Both sequence fields use the zero-based row index padded right to
                            // 10. Row 0, for example, gives "0" followed by nine spaces.
                            lcSdshioldingFrom = System.Convert.ToString(tblrow).Trim();
                            lcSdshioldingFrom = lcSdshioldingFrom.PadRight(10, ' ');
                            lcTransFrom = System.Convert.ToString(tblrow).Trim();
                            lcTransFrom = lcTransFrom.PadRight(10, ' ');
                            // tnDirectexport equal to 0 includes the two sequence fields. Any
                            // other value except 1, which took the earlier branch, writes the line
                            // without them.
                            if (tnDirectexport == 0)
                            {
                                sw.WriteLine(lcDelRefDate + lcDpid + lcDpid9 + System.Convert.ToString(tblDpc9.Rows[tblrow]["clientid"]).Trim() + lcRefno + @"   " + lcCMBPID.PadRight(8, ' ').Substring(0, 8) + lcAddOn + lcSettNo + lcAcsCheme + lcSdshioldingFrom + lcTransFrom + lcTradeno + lcTransType);
                            }
                            else
                            {
                                sw.WriteLine(lcDelRefDate + lcDpid + lcDpid9 + System.Convert.ToString(tblDpc9.Rows[tblrow]["clientid"]).Trim() + lcRefno + @"   " + lcCMBPID.PadRight(8, ' ').Substring(0, 8) + lcAddOn + lcSettNo + lcAcsCheme + lcTradeno + lcTransType);
                            }
                        }
                    }
                    if (!(sw == null))
                    { sw.Close(); }

                }

                // The writer has already been closed in whichever branch ran. Disposing it again
                // and clearing the tables releases them before the success code is returned.
                sw?.Dispose();
                sw = null;
                tblDpc9?.Rows?.Clear();
                tblDpc9?.Dispose();
                tblExchparam?.Rows?.Clear();
                tblExchparam?.Dispose();
                tblDpIdfields?.Rows?.Clear();
                tblDpIdfields?.Dispose();

                return "00";

            }
            catch (Exception loErr)
            {
                int lnErrLine = 0;

                // lnErrLine stays 0 unless the stack trace contains "LINE" followed by a space and
                // a digit somewhere after its first character. The number is then parsed from the
                // text after that match.
                if (System.Text.RegularExpressions.Regex.IsMatch(loErr.StackTrace, @"LINE \d"))
                {
                    if ((System.Text.RegularExpressions.Regex.Match(loErr.StackTrace, @"LINE \d").Index) > 0)
                    {
                        lnErrLine = (System.Convert.ToInt32(loErr.StackTrace.Substring(loErr.StackTrace.IndexOf("LINE", 0) + 6)));
                    }
                }
                loLdcommon.gcErrormessage = "Error. Check Error Log..." + loErr.Message + Environment.NewLine + ", Module Name " + System.Reflection.MethodInfo.GetCurrentMethod().Name + " Line No " + lnErrLine;
                // The error is logged with the method name, stack trace, firm number and user id.
                // The connection and any open writer are then closed before null is returned.
                loLdcommon.WriteToErrorLog(System.Reflection.MethodInfo.GetCurrentMethod().Name, loErr.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, string.Empty);
                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }

                if (!(sw == null))
                {
                    sw.Close();
                }

                sw?.Dispose();
                sw = null;
                
                return null;

            }
            finally
            {
                // This block runs on every return, including the early exits and the catch. It
                // disposes the shared adapter and connection and sets both to null, so a caller
                // must set up a new gcConn before using loLdcommon for more database work.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }
        }

    }

}
