using System;
using System.Diagnostics;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Collections.Generic;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Reflection;
using System.Runtime.CompilerServices;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using System.Linq;
namespace DematInsertion
{
    public partial class DematInsert : BLL.BllDisposable
    {
        /// <summary>
        /// Imports one pay-in data file for a settlement as a single array-bound insert inside one
        /// transaction. Returns true only after commit; on every other path it returns false with
        /// the reason in gcErrormessage. In all cases the finally block disposes the shared
        /// connection and data adapter and sets them to null, so the caller must reopen them before
        /// the next call.
        /// </summary>
        public bool SavePayinupload(int tnDatasessionid, string tcSource, Ldcommon.ldclasslibrary loLdcommon, string tcFileDirectory, string tcExchangecode, string tcBooktypecode, int tnSettlement, string tcDepository, DateTime tdTransactiondate, string tcPayinxmlfile, string tcFilepath, int tnHoldalwaysclear, LdAddon.ldclasslibrary loLdAddon, DateTime tdPayoutdate, DateTime tdDeliveryoutdate, string tcBentopooldelete, int tnBlockrecord)
        {
            // A 32-bit process on a 64-bit OS is rejected outright. A 32-bit OS falls through and
            // is allowed to run.
            if (Environment.Is64BitOperatingSystem)
            {
                if (!Environment.Is64BitProcess)
                {
                    loLdcommon.gcErrormessage = "This Application cannot run in 32Bit Environment, Please run in 64 bit Environment. Relaunch Nest Web";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return false;
                }
            }
            // Checked before any command is built, so a closed connection returns without touching
            // the file or the settlement master.
            if (loLdcommon.gcConn.State != ConnectionState.Open)
            {
                loLdcommon.gcErrormessage = "CONNECTION TO SERVER LOST COULD NOT CONNECT TO SERVER.";
                return false;
            }
            DataTable dataTable = new DataTable();
            string text = "";
            OracleCommand oracleCommand = loLdcommon.gcConn.CreateCommand();
            OracleTransaction oracleTransaction = null;
            int num;
            // Integer arithmetic in this block is checked, so an overflow while building the
            // arrays throws and lands in the catch instead of wrapping.
            checked
            {
                bool result2;
                try
                {
                    num = 0;
                    // The source name is trimmed but compared case-sensitively. "Pay_In" would not
                    // match "pay_in" and would be rejected as a wrong source file.
                    string text2 = tcSource.Trim();
                    // num becomes the INSTRUCTIONTYPE stored on every inserted row. It also drives
                    // the direction and cltrefno rules for rows with an empty record_type.
                    if (Operators.CompareString(text2, "pay_in", false) == 0)
                    {
                        num = 11;
                    }
                    else if (Operators.CompareString(text2, "Pay_In_Modi", false) == 0)
                    {
                        num = 2;
                    }
                    else if (Operators.CompareString(text2, "Pay_In_Modify", false) == 0)
                    {
                        num = 2;
                    }
                    else if (Operators.CompareString(text2, "PinCloExp", false) == 0)
                    {
                        num = 4;
                    }
                    else if (Operators.CompareString(text2, "Depository_Outv", false) == 0)
                    {
                        num = 9;
                    }
                    else if (Operators.CompareString(text2, "PayinautoupdEXP", false) == 0)
                    {
                        num = 3;
                    }
                    else if (Operators.CompareString(text2, "PayinNsccaEXP", false) == 0)
                    {
                        num = 5;
                    }
                    else if (Operators.CompareString(text2, "PayinNsdlEXP", false) == 0)
                    {
                        num = 5;
                    }
                    else if (Operators.CompareString(text2, "PayinCdslEXP", false) == 0)
                    {
                        num = 5;
                    }
                    else if (Operators.CompareString(text2, "Reco_Nse", false) == 0)
                    {
                        num = 10;
                    }
                    else
                    {
                        // Any name not listed above is rejected before the settlement lookup runs.
                        // Only "Ccmatchingnsdl" falls through, mapped to 18.
                        if (Operators.CompareString(text2, "Ccmatchingnsdl", false) != 0)
                        {
                            // This early return runs inside try, so the finally still disposes and
                            // nulls gcConn and moDataadapter.
                            loLdcommon.gcErrormessage = "wrong Source File";
                            if (dataTable != null)
                            {
                                dataTable.Dispose();
                            }
                            dataTable = null;
                            if (oracleTransaction != null)
                            {
                                oracleTransaction.Dispose();
                            }
                            oracleTransaction = null;
                            if (oracleCommand != null)
                            {
                                oracleCommand.Dispose();
                            }
                            oracleCommand = null;
                            return false;
                        }
                        num = 18;
                    }
                    int num2 = 10;
                    // The settlement is checked against DateTime.Now rather than
                    // tdTransactiondate.
                    DataTable settlementmaster = loLdAddon.getSettlementmaster(tnDatasessionid, num2, tcExchangecode, tcBooktypecode, tnSettlement, DateTime.Now, loLdcommon);
                    // getSettlementmaster reports success through gcErrormessage starting with
                    // "OK". A message shorter than two characters makes Substring throw, and the
                    // catch turns that into a logged failure.
                    if (Operators.CompareString(loLdcommon.gcErrormessage.Substring(0, 2), "OK", false) != 0)
                    {
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        if (settlementmaster != null)
                        {
                            settlementmaster.Dispose();
                        }
                        settlementmaster = null;
                        if (dataTable != null)
                        {
                            dataTable.Dispose();
                        }
                        dataTable = null;
                        result2 = false;
                    }
                    else if (settlementmaster.Rows.Count == 0)
                    {
                        loLdcommon.gcErrormessage = "Invalid settlement.";
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        if (settlementmaster != null)
                        {
                            settlementmaster.Dispose();
                        }
                        settlementmaster = null;
                        if (dataTable != null)
                        {
                            dataTable.Dispose();
                        }
                        dataTable = null;
                        result2 = false;
                    }
                    else if (!File.Exists(tcPayinxmlfile))
                    {
                        loLdcommon.gcErrormessage = "Invalid file " + tcPayinxmlfile + ":(";
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        if (settlementmaster != null)
                        {
                            settlementmaster.Dispose();
                        }
                        settlementmaster = null;
                        if (dataTable != null)
                        {
                            dataTable.Dispose();
                        }
                        dataTable = null;
                        result2 = false;
                    }
                    else
                    {
                        // ReadXml infers the columns from the file. Every column read below
                        // (date_pay_out, pay_out_id, active_status, record_type, drcr_type,
                        // counterparty_id, bo_id and the rest) must exist, or the indexer throws
                        // and the whole upload fails before the transaction starts.
                        dataTable.ReadXml(tcPayinxmlfile);
                        // loLdAddon is disposed here, after its only use. The caller's reference
                        // is not nulled, since the parameter is passed by value.
                        if (loLdAddon != null)
                        {
                            loLdAddon.Dispose();
                        }
                        loLdAddon = null;
                        checked
                        {
                            // These lists are parallel arrays for array binding. Every list gets
                            // exactly two entries per file row, so all of them stay at 2 × rows in
                            // the same order. Adding a value to one list without its pair shifts
                            // every later row out of alignment.
                            List<string> list = new List<string>();
                            List<string> list2 = new List<string>();
                            List<int> list3 = new List<int>();
                            List<string> list4 = new List<string>();
                            List<string> list5 = new List<string>();
                            List<string> list6 = new List<string>();
                            List<DateTime> list7 = new List<DateTime>();
                            List<DateTime> list8 = new List<DateTime>();
                            List<string> list9 = new List<string>();
                            List<string> list10 = new List<string>();
                            List<int> list11 = new List<int>();
                            List<string> list12 = new List<string>();
                            List<double> list13 = new List<double>();
                            List<double> list14 = new List<double>();
                            List<long> list15 = new List<long>();
                            List<long> list16 = new List<long>();
                            List<long> list17 = new List<long>();
                            List<string> list18 = new List<string>();
                            List<string> list19 = new List<string>();
                            List<string> list20 = new List<string>();
                            List<DateTime> list21 = new List<DateTime>();
                            List<string> list22 = new List<string>();
                            List<int> list23 = new List<int>();
                            List<int> list24 = new List<int>();
                            List<long> list25 = new List<long>();
                            string text3 = string.Empty;
                            // With an empty file num3 is -1, so the loop does not run. The lists
                            // stay empty, the insert is skipped, the empty transaction is
                            // committed, and the result reports "00Uploaded  :0".
                            int num3 = dataTable.Rows.Count - 1;
                            for (int i = 0; i <= num3; i++)
                            {
                                // Formatting to yyyyMMdd and parsing back drops the time of day,
                                // so 2024-03-05 14:30 becomes 2024-03-05 00:00.
                                DateTime d = Convert.ToDateTime(dataTable.Rows[i]["date_pay_out"]);
                                DateTime dateTime = DateTime.ParseExact(d.ToString("yyyyMMdd"), "yyyyMMdd", new CultureInfo("en-IN"));
                                // date_pay_out is read again, so dateTime and dateTime2 always
                                // hold the same date.
                                d = Convert.ToDateTime(dataTable.Rows[i]["date_pay_out"]);
                                DateTime dateTime2 = DateTime.ParseExact(d.ToString("yyyyMMdd"), "yyyyMMdd", new CultureInfo("en-IN"));
                                text3 = Convert.ToString(dataTable.Rows[i]["pay_out_id"]);
                                // Default direction is "A". It is switched to "C" only for rows
                                // with an empty record_type whose drcr_type differs from
                                // counterparty_id.
                                string text4 = "A";
                                // Rows whose record_type is filled use the caller's payout date,
                                // truncated to midnight, as the expected payout date of the second
                                // row. Empty record_type rows use tdDeliveryoutdate, which is
                                // taken without truncation.
                                DateTime dateTime3 = DateTime.ParseExact(tdPayoutdate.ToString("yyyyMMdd"), "yyyyMMdd", new CultureInfo("en-IN"));
                                int num4 = Convert.ToInt32(dataTable.Rows[i]["active_status"]);
                                // An empty record_type marks a row whose direction, cltrefno and
                                // expected date are derived here rather than taken from the file.
                                if (string.IsNullOrEmpty(Convert.ToString(dataTable.Rows[i]["record_type"])))
                                {
                                    if (Operators.CompareString(Convert.ToString(dataTable.Rows[i]["drcr_type"]), Convert.ToString(dataTable.Rows[i]["counterparty_id"]), false) != 0)
                                    {
                                        text4 = "C";
                                    }
                                    // The single | evaluates every comparison, which changes
                                    // nothing here because they have no side effects. Only sources
                                    // 3, 5, 9 and 10 with direction "A" get cltrefno "PA", and
                                    // source 10 also forces active status 1.
                                    if ((num == 3 | num == 5 | num == 10 | num == 9) && Operators.CompareString(text4, "A", false) == 0)
                                    {
                                        text3 = "PA";
                                        if (num == 10)
                                        {
                                            num4 = 1;
                                        }
                                    }
                                    else if (Operators.CompareString(text4, "A", false) == 0)
                                    {
                                        text3 = "CD";
                                    }
                                    dateTime3 = tdDeliveryoutdate;
                                }
                                // First row of the pair: SETTLEMENT_NO1 is settlement_no + 1, the
                                // rate goes in INSTRUCTION_ISINRATE, direction is always "A", and
                                // the action type is always "P". Example: settlement 2024045 gives
                                // 2024046 here.
                                list.Add(Convert.ToString(dataTable.Rows[i]["bo_id"]));
                                list2.Add(Convert.ToString(dataTable.Rows[i]["isin"]));
                                list3.Add(Convert.ToInt32(dataTable.Rows[i]["quantity"]));
                                list15.Add(Convert.ToInt64(dataTable.Rows[i]["settlement_no"]));
                                // The + 1 is checked, so a settlement_no of long.MaxValue throws
                                // an OverflowException.
                                list16.Add(Convert.ToInt64(dataTable.Rows[i]["settlement_no"]) + 1L);
                                list5.Add(Convert.ToString(dataTable.Rows[i]["dp_id"]));
                                list12.Add(Convert.ToString(dataTable.Rows[i]["exchange_count_id"]));
                                list7.Add(dateTime);
                                list8.Add(dateTime2);
                                list6.Add(Convert.ToString(dataTable.Rows[i]["pool_id"]));
                                list13.Add(Convert.ToDouble(dataTable.Rows[i]["isinrate"]));
                                list14.Add(0.0);
                                list9.Add(Convert.ToString(dataTable.Rows[i]["order_no"]));
                                list10.Add(Convert.ToString(dataTable.Rows[i]["trade_id"]));
                                // Filled with participantcd but never bound, as is list17 on the
                                // second row. list25 below is what the insert uses.
                                list17.Add(Convert.ToInt64(dataTable.Rows[i]["participantcd"]));
                                list20.Add("A");
                                list21.Add(dateTime2);
                                list19.Add(Convert.ToString(dataTable.Rows[i]["clientid"]));
                                list18.Add(text3);
                                list22.Add("P");
                                list11.Add(num);
                                list24.Add(Convert.ToInt32(dataTable.Rows[i]["relationship"]));
                                list4.Add(Convert.ToString(dataTable.Rows[i]["dp_type"]));
                                list23.Add(num4);
                                list25.Add(Convert.ToInt64(dataTable.Rows[i]["participantcd"]));
                                // Second row of the pair: SETTLEMENT_NO1 is settlement_no + 2, so
                                // 2024045 gives 2024047. The rate moves to INSTRUCTION_ISIN_RATE1
                                // with 0 in the first rate. ORDER_NO takes record_type, TRADE_ID
                                // takes trade_day_1, RELATIONSHIP takes client_code and DP_TYPE
                                // takes market_type.
                                list.Add(Convert.ToString(dataTable.Rows[i]["bo_id"]));
                                list2.Add(Convert.ToString(dataTable.Rows[i]["isin"]));
                                list3.Add(Convert.ToInt32(dataTable.Rows[i]["quantity"]));
                                list15.Add(Convert.ToInt64(dataTable.Rows[i]["settlement_no"]));
                                list16.Add(Convert.ToInt64(dataTable.Rows[i]["settlement_no"]) + 2L);
                                list5.Add(Convert.ToString(dataTable.Rows[i]["dp_id"]));
                                list12.Add(Convert.ToString(dataTable.Rows[i]["counterparty_id"]));
                                list7.Add(dateTime);
                                list8.Add(dateTime2);
                                list6.Add(Convert.ToString(dataTable.Rows[i]["pool_id"]));
                                list13.Add(0.0);
                                list14.Add(Convert.ToDouble(dataTable.Rows[i]["isinrate"]));
                                list9.Add(Convert.ToString(dataTable.Rows[i]["record_type"]));
                                list10.Add(Convert.ToString(dataTable.Rows[i]["trade_day_1"]));
                                list17.Add(0L);
                                // Only this second row carries the derived direction and expected
                                // payout date. The first row always has "A" and the pay-out date.
                                list20.Add(text4);
                                list21.Add(dateTime3);
                                list19.Add(Convert.ToString(dataTable.Rows[i]["clientid"]));
                                list18.Add(text3);
                                list22.Add(Convert.ToString(dataTable.Rows[i]["action_type"]));
                                list11.Add(num);
                                list24.Add(Convert.ToInt32(dataTable.Rows[i]["client_code"]));
                                list4.Add(Convert.ToString(dataTable.Rows[i]["market_type"]));
                                list23.Add(num4);
                                // The participant code is 0 on the second row, so only the first
                                // row of each pair records it.
                                list25.Add(0L);
                            }
                            oracleCommand.CommandType = CommandType.Text;
                            // The transaction starts only after the whole file has been converted.
                            // A bad value in any row throws before anything is written.
                            oracleTransaction = loLdcommon.gcConn.BeginTransaction();
                            oracleCommand.Transaction = oracleTransaction;
                            oracleCommand.BindByName = true;
                            OracleParameter oracleParameter = new OracleParameter("bo_id", OracleDbType.Char);
                            OracleParameter oracleParameter2 = new OracleParameter("isin", OracleDbType.Char);
                            // quantity, the settlement numbers, instructiontype, relationship,
                            // activestatus and participantcode are declared as NChar but bound to
                            // numeric arrays. The provider converts each value when it binds it.
                            OracleParameter oracleParameter3 = new OracleParameter("quantity", OracleDbType.NChar);
                            OracleParameter oracleParameter4 = new OracleParameter("settlement_no", OracleDbType.NChar);
                            OracleParameter oracleParameter5 = new OracleParameter("settlement_no1", OracleDbType.NChar);
                            OracleParameter oracleParameter6 = new OracleParameter("dp_id", OracleDbType.Char);
                            OracleParameter oracleParameter7 = new OracleParameter("exchangecount", OracleDbType.Char);
                            OracleParameter oracleParameter8 = new OracleParameter("pool_id", OracleDbType.Char);
                            OracleParameter oracleParameter9 = new OracleParameter("instruction_isinrate", OracleDbType.Double);
                            OracleParameter oracleParameter10 = new OracleParameter("instruction_isin_rate1", OracleDbType.Double);
                            OracleParameter oracleParameter11 = new OracleParameter("trade_id", OracleDbType.Char);
                            OracleParameter oracleParameter12 = new OracleParameter("order_no", OracleDbType.Char);
                            OracleParameter oracleParameter13 = new OracleParameter("direction", OracleDbType.Char);
                            OracleParameter oracleParameter14 = new OracleParameter("expectedpayoutdate", OracleDbType.Date);
                            OracleParameter oracleParameter15 = new OracleParameter("transaction_date", OracleDbType.Date);
                            OracleParameter oracleParameter16 = new OracleParameter("uploaddate", OracleDbType.Date);
                            OracleParameter oracleParameter17 = new OracleParameter("cltrefno", OracleDbType.Char);
                            OracleParameter oracleParameter18 = new OracleParameter("cursegmenttype", OracleDbType.Char);
                            // "uploaddate" is created and disposed but never added to the command.
                            // UPLOAD_DT_TM takes sysdate instead.
                            OracleParameter oracleParameter19 = new OracleParameter("action_type", OracleDbType.Char);
                            OracleParameter oracleParameter20 = new OracleParameter("instructiontype", OracleDbType.NChar);
                            OracleParameter oracleParameter21 = new OracleParameter("relationship", OracleDbType.NChar);
                            OracleParameter oracleParameter22 = new OracleParameter("dp_type", OracleDbType.Char);
                            OracleParameter oracleParameter23 = new OracleParameter("activestatus", OracleDbType.NChar);
                            OracleParameter oracleParameter24 = new OracleParameter("participantcode", OracleDbType.NChar);
                            // Skipping the insert on an empty list avoids ExecuteNonQuery with an
                            // ArrayBindCount of 0.
                            if (list.Count > 0)
                            {
                                string text5 = text;
                                // The schema name is the firm number followed by "werks_nsdl", so
                                // firm 12 writes to 12werks_nsdl.payin_upload. gcFirmnumber is
                                // concatenated directly into the SQL text.
                                text = text5 + "INSERT INTO " + loLdcommon.gcFirmnumber;
                                text5 = text;
                                text = text5 + "werks_nsdl.payin_upload " + Environment.NewLine;
                                text5 = text;
                                text = text5 + "(" + Environment.NewLine;
                                text5 = text;
                                text = text5 + "BO_ID," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "ISIN," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "QUANTITY," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "SETTLEMENT_NO," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "SETTLEMENT_NO1," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "TRANSACTION_DATE," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "DP_TYPE," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "DP_ID," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "POOL_ID," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "INSTRUCTION_ISINRATE," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "INSTRUCTION_ISIN_RATE1," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "TRADE_ID," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "ORDER_NO," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "INSTRUCTIONTYPE," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "RELATIONSHIP," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "EXCHANGE_COUNT_ID,ACTION_TYPE," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "ACTIVE_STATUS," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "DIRECTION ," + Environment.NewLine;
                                text5 = text;
                                // CREATED_BY is always the literal 1. CREATED_DT and UPLOAD_DT_TM
                                // use the database server's sysdate, not the client clock.
                                text = text5 + "CREATED_BY," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "CREATED_DT," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "UPLOAD_DT_TM," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "EXPECTED_PAYOUT_DATE," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "CURSEGMENT_TYPE," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "CLTREFNO," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "DEPOSITORY_PARTICIPANTCODE," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "BLOCK_RECORD" + Environment.NewLine;
                                text5 = text;
                                text = text5 + ") " + Environment.NewLine;
                                text5 = text;
                                text = text5 + "values(:bo_id," + Environment.NewLine;
                                text5 = text;
                                text = text5 + ":isin," + Environment.NewLine;
                                text5 = text;
                                text = text5 + ":quantity," + Environment.NewLine;
                                text5 = text;
                                text = text5 + ":settlement_no," + Environment.NewLine;
                                text5 = text;
                                text = text5 + ":settlement_no1," + Environment.NewLine;
                                text5 = text;
                                text = text5 + ":transaction_date," + Environment.NewLine;
                                text5 = text;
                                text = text5 + ":dp_type," + Environment.NewLine;
                                text5 = text;
                                text = text5 + ":dp_id," + Environment.NewLine;
                                text5 = text;
                                text = text5 + ":pool_id," + Environment.NewLine;
                                text5 = text;
                                text = text5 + ":instruction_isinrate," + Environment.NewLine;
                                text5 = text;
                                text = text5 + ":instruction_isin_rate1," + Environment.NewLine;
                                text5 = text;
                                text = text5 + ":trade_id," + Environment.NewLine;
                                text5 = text;
                                text = text5 + ":order_no," + Environment.NewLine;
                                text5 = text;
                                text = text5 + ":instructiontype," + Environment.NewLine;
                                text5 = text;
                                text = text5 + ":relationship," + Environment.NewLine;
                                text5 = text;
                                text = text5 + ":exchangecount,:action_type," + Environment.NewLine;
                                text5 = text;
                                text = text5 + ":activestatus," + Environment.NewLine;
                                text5 = text;
                                text = text5 + ":direction," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "1," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "sysdate," + Environment.NewLine;
                                text5 = text;
                                text = text5 + "sysdate," + Environment.NewLine;
                                text5 = text;
                                text = text5 + ":expectedpayoutdate," + Environment.NewLine;
                                text5 = text;
                                text = text5 + ":cursegmenttype," + Environment.NewLine;
                                text5 = text;
                                text = text5 + ":cltrefno," + Environment.NewLine;
                                text5 = text;
                                // tnBlockrecord is inlined into the SQL as a literal, so every row
                                // of one call gets the same BLOCK_RECORD.
                                text = text5 + " :participantcode, " + tnBlockrecord.ToString() + Environment.NewLine;
                                text5 = text;
                                text = text5 + ")";
                                oracleCommand.CommandText = text;
                                // The array size comes from list12. This only works because every
                                // bound list has the same length, two per file row.
                                oracleCommand.ArrayBindCount = list12.Count<string>();
                                oracleCommand.BindByName = true;
                                // With BindByName, the order of Add calls does not have to match
                                // the placeholder order. Each parameter name must still match its
                                // placeholder exactly.
                                oracleCommand.Parameters.Clear();
                                oracleCommand.Parameters.Add(oracleParameter).Value = list.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter2).Value = list2.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter3).Value = list3.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter4).Value = list15.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter5).Value = list16.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter15).Value = list7.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter6).Value = list5.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter7).Value = list12.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter8).Value = list6.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter9).Value = list13.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter10).Value = list14.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter11).Value = list10.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter12).Value = list9.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter24).Value = list25.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter13).Value = list20.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter14).Value = list21.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter17).Value = list18.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter18).Value = list19.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter19).Value = list22.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter20).Value = list11.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter21).Value = list24.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter22).Value = list4.ToArray();
                                oracleCommand.Parameters.Add(oracleParameter23).Value = list23.ToArray();
                                // One round trip inserts every row. If any row fails, the whole
                                // array fails, nothing is committed, and the catch reports the
                                // error.
                                int result3 = oracleCommand.ExecuteNonQuery();
                            }
                            // The connection is closed in the catch without an explicit rollback.
                            // Uncommitted rows are never kept because Commit is the only path that
                            // saves them.
                            oracleTransaction.Commit();
                            // The count is file rows, not inserted rows. Each file row inserts
                            // two, so 50 records report "00Uploaded  :50" for 100 rows. The "00"
                            // prefix is what callers test for success.
                            loLdcommon.gcErrormessage = "00Uploaded  :" + dataTable.Rows.Count;
                            if (loLdcommon.gcConn.State == ConnectionState.Open)
                            {
                                loLdcommon.gcConn.Close();
                            }
                            if (oracleTransaction != null)
                            {
                                oracleTransaction.Dispose();
                            }
                            oracleTransaction = null;
                            if (oracleCommand != null)
                            {
                                oracleCommand.Parameters.Clear();
                            }
                            if (oracleCommand != null)
                            {
                                oracleCommand.Dispose();
                            }
                            oracleCommand = null;
                            if (settlementmaster != null)
                            {
                                settlementmaster.Rows.Clear();
                            }
                            if (settlementmaster != null)
                            {
                                settlementmaster.Dispose();
                            }
                            if (oracleParameter != null)
                            {
                                oracleParameter.Dispose();
                            }
                            if (oracleParameter2 != null)
                            {
                                oracleParameter2.Dispose();
                            }
                            if (oracleParameter3 != null)
                            {
                                oracleParameter3.Dispose();
                            }
                            if (oracleParameter4 != null)
                            {
                                oracleParameter4.Dispose();
                            }
                            if (oracleParameter5 != null)
                            {
                                oracleParameter5.Dispose();
                            }
                            if (oracleParameter6 != null)
                            {
                                oracleParameter6.Dispose();
                            }
                            if (oracleParameter7 != null)
                            {
                                oracleParameter7.Dispose();
                            }
                            if (oracleParameter8 != null)
                            {
                                oracleParameter8.Dispose();
                            }
                            if (oracleParameter9 != null)
                            {
                                oracleParameter9.Dispose();
                            }
                            if (oracleParameter10 != null)
                            {
                                oracleParameter10.Dispose();
                            }
                            if (oracleParameter11 != null)
                            {
                                oracleParameter11.Dispose();
                            }
                            if (oracleParameter12 != null)
                            {
                                oracleParameter12.Dispose();
                            }
                            if (oracleParameter13 != null)
                            {
                                oracleParameter13.Dispose();
                            }
                            if (oracleParameter14 != null)
                            {
                                oracleParameter14.Dispose();
                            }
                            if (oracleParameter15 != null)
                            {
                                oracleParameter15.Dispose();
                            }
                            if (oracleParameter16 != null)
                            {
                                oracleParameter16.Dispose();
                            }
                            if (oracleParameter17 != null)
                            {
                                oracleParameter17.Dispose();
                            }
                            if (oracleParameter18 != null)
                            {
                                oracleParameter18.Dispose();
                            }
                            if (oracleParameter19 != null)
                            {
                                oracleParameter19.Dispose();
                            }
                            if (oracleParameter20 != null)
                            {
                                oracleParameter20.Dispose();
                            }
                            if (oracleParameter21 != null)
                            {
                                oracleParameter21.Dispose();
                            }
                            if (oracleParameter22 != null)
                            {
                                oracleParameter22.Dispose();
                            }
                            if (oracleParameter23 != null)
                            {
                                oracleParameter23.Dispose();
                            }
                            if (oracleParameter24 != null)
                            {
                                oracleParameter24.Dispose();
                            }
                            oracleParameter = null;
                            oracleParameter2 = null;
                            oracleParameter3 = null;
                            oracleParameter4 = null;
                            oracleParameter5 = null;
                            oracleParameter6 = null;
                            oracleParameter7 = null;
                            oracleParameter8 = null;
                            oracleParameter9 = null;
                            oracleParameter10 = null;
                            oracleParameter11 = null;
                            oracleParameter12 = null;
                            oracleParameter13 = null;
                            oracleParameter14 = null;
                            oracleParameter15 = null;
                            oracleParameter17 = null;
                            oracleParameter18 = null;
                            oracleParameter19 = null;
                            oracleParameter20 = null;
                            oracleParameter21 = null;
                            oracleParameter22 = null;
                            oracleParameter23 = null;
                            oracleParameter24 = null;
                            list.Clear();
                            list2.Clear();
                            list3.Clear();
                            list4.Clear();
                            list5.Clear();
                            list6.Clear();
                            list7.Clear();
                            list8.Clear();
                            list9.Clear();
                            list10.Clear();
                            list11.Clear();
                            list12.Clear();
                            list13.Clear();
                            list14.Clear();
                            list15.Clear();
                            list16.Clear();
                            list17.Clear();
                            list18.Clear();
                            list19.Clear();
                            list20.Clear();
                            list21.Clear();
                            list22.Clear();
                            list23.Clear();
                            list24.Clear();
                            list25.Clear();
                            list = null;
                            list2 = null;
                            list3 = null;
                            list4 = null;
                            list5 = null;
                            list6 = null;
                            list7 = null;
                            list8 = null;
                            list9 = null;
                            list10 = null;
                            list11 = null;
                            list12 = null;
                            list13 = null;
                            list14 = null;
                            list15 = null;
                            list16 = null;
                            list17 = null;
                            list18 = null;
                            list19 = null;
                            list20 = null;
                            list21 = null;
                            list22 = null;
                            list23 = null;
                            list24 = null;
                            list25 = null;
                            if (dataTable != null)
                            {
                                dataTable.Rows.Clear();
                            }
                            if (dataTable != null)
                            {
                                dataTable.Dispose();
                            }
                            dataTable = null;
                            result2 = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The line number is taken from the first "line N" in the stack trace, which
                    // appears only when debug symbols are present. Otherwise num5 stays 0.
                    int num5 = 0;
                    if (Regex.IsMatch(ex.StackTrace, "line\\s+(\\d+)"))
                    {
                        if (Regex.Match(ex.StackTrace, "line\\s+(\\d+)").Index > 0)
                        {
                            num5 = Convert.ToInt32(Regex.Match(ex.StackTrace, "line\\s+(\\d+)").Groups[1].Value);
                        }
                    }
                    // The error text is the message, the method name and the line, each preceded
                    // by "3". A leading "3" instead of "00" marks failure to callers that check
                    // the prefix.
                    loLdcommon.gcErrormessage = "3" + ex.Message + Environment.NewLine + "3" + MethodInfo.GetCurrentMethod().Name + "3" + num5;
                    // The SQL text built so far is logged with the error. It is empty if the
                    // failure happened before the insert was built.
                    loLdcommon.WriteToErrorLog(MethodInfo.GetCurrentMethod().Name, ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, text);
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    result2 = false;
                    return result2;
                }
                finally
                {
                    // This runs on every return path, including the early ones. If gcConn is
                    // already null, this throws a NullReferenceException that replaces the
                    // method's result.
                    loLdcommon.moDataadapter?.Dispose();
                    loLdcommon.moDataadapter = null;
                    loLdcommon.gcConn.Dispose();
                    loLdcommon.gcConn = null;
                }
                return result2;
            }
        }
    }
}
