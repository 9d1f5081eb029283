/*
 * Loads a pay-in XML file into a DataTable and turns each of its records into two rows of the
 * payin_upload table under a firm-number-prefixed schema, inserting them all with one array-bound
 * Oracle command inside a transaction. The method first rejects a 32-bit process on a 64-bit OS
 * and a connection that is not open. It then maps the trimmed source name to an instruction type
 * and validates the settlement through loLdAddon.getSettlementmaster and the file's existence.
 * Only then does it fill parallel lists, one entry per target row, and bind them as arrays. The
 * outcome comes back as the bool plus a status text in loLdcommon.gcErrormessage, and once the try
 * block is entered the shared loLdcommon.gcConn is disposed and set to null in the finally block.
 */
using System;
using System.Diagnostics;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Collections.Generic;
using Microsoft.VisualBasic;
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
        /// tcSource selects the instruction type, and tnSettlement with tcExchangecode and
        /// tcBooktypecode picks the settlement to check. tcPayinxmlfile is the file to load,
        /// tdPayoutdate and tdDeliveryoutdate feed the expected payout dates, and tnBlockrecord is
        /// written into BLOCK_RECORD of every row. True means the insert was committed; false means
        /// gcErrormessage holds the reason.
        /// </summary>
        public bool SavePayinupload(int tnDatasessionid, string tcSource, Ldcommon.ldclasslibrary loLdcommon, string tcFileDirectory, string tcExchangecode, string tcBooktypecode, int tnSettlement, string tcDepository, DateTime tdTransactiondate, string tcPayinxmlfile, string tcFilepath, int tnHoldalwaysclear, LdAddon.ldclasslibrary loLdAddon, DateTime tdPayoutdate, DateTime tdDeliveryoutdate, string tcBentopooldelete, int tnBlockrecord)
        {
            // The bitness check and the connection check sit outside the try, so their returns
            // skip the finally block and leave gcConn assigned. On a 32-bit OS the inner check is
            // skipped entirely; only a 32-bit process on a 64-bit OS is refused, and that path
            // also closes the connection before returning.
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
            // The method never opens the connection itself, so the caller must hand it over open.
            // Otherwise the method returns false at once and leaves the connection as it was.
            if (loLdcommon.gcConn.State != ConnectionState.Open)
            {
                loLdcommon.gcErrormessage = "CONNECTION TO SERVER LOST COULD NOT CONNECT TO SERVER.";
                return false;
            }
            // dataTable and lcSql are declared before the try so that the cleanup branches and the
            // catch can reach them. The catch passes lcSql to the error log, and it is still empty
            // there if the failure came before the INSERT text was built.
            DataTable dataTable = new DataTable();
            string lcSql = "";
            OracleCommand oracleCommand = loLdcommon.gcConn.CreateCommand();
            OracleTransaction oracleTransaction = null;
            int lnInstructiontype;
            // Within checked, integer overflow throws OverflowException instead of wrapping. For
            // example, a settlement_no of long.MaxValue - 1 plus 2 throws, and the catch then
            // reports it as a failure.
            checked
            {
                bool llResult;
                try
                {
                    lnInstructiontype = 0;
                    // Trimming lets " pay_in " match, but the comparisons are exact and
                    // case-sensitive, so "PAY_IN" falls through to the wrong-source branch.
                    string lcSource = tcSource.Trim();
                    // lnInstructiontype becomes the INSTRUCTIONTYPE stored on every inserted row. It also drives
                    // the direction and cltrefno rules for rows with an empty record_type.
                    if (lcSource == "pay_in")
                    {
                        lnInstructiontype = 11;
                    }
                    else if (lcSource == "Pay_In_Modi")
                    {
                        // "Pay_In_Modi" and "Pay_In_Modify" both map to type 2, so the rules below
                        // treat their rows alike.
                        lnInstructiontype = 2;
                    }
                    else if (lcSource == "Pay_In_Modify")
                    {
                        lnInstructiontype = 2;
                    }
                    else if (lcSource == "PinCloExp")
                    {
                        lnInstructiontype = 4;
                    }
                    else if (lcSource == "Depository_Outv")
                    {
                        lnInstructiontype = 9;
                    }
                    else if (lcSource == "PayinautoupdEXP")
                    {
                        lnInstructiontype = 3;
                    }
                    else if (lcSource == "PayinNsccaEXP")
                    {
                        // PayinNsccaEXP, PayinNsdlEXP and PayinCdslEXP all share type 5, so the
                        // cltrefno rules below give their rows the same handling.
                        lnInstructiontype = 5;
                    }
                    else if (lcSource == "PayinNsdlEXP")
                    {
                        lnInstructiontype = 5;
                    }
                    else if (lcSource == "PayinCdslEXP")
                    {
                        lnInstructiontype = 5;
                    }
                    else if (lcSource == "Reco_Nse")
                    {
                        lnInstructiontype = 10;
                    }
                    else
                    {
                        // Ccmatchingnsdl is the only source that reaches type 18, and any other
                        // unknown name returns false with "wrong Source File". That return is
                        // inside the try, so the finally block still disposes gcConn even though
                        // this branch does not close it first.
                        if (lcSource != "Ccmatchingnsdl")
                        {
                            loLdcommon.gcErrormessage = "wrong Source File";
                            // At this point the transaction is still null and nothing has been
                            // read, so only the empty table and the command need releasing.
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
                        lnInstructiontype = 18;
                    }
                    // The product segment is fixed at 10, and DateTime.Now is passed as the
                    // reference date, so the settlement lookup depends on the moment of the call.
                    int lnProductsegment = 10;
                    // getSettlementmaster receives the session id, segment, exchange, book type,
                    // settlement number, the current time and loLdcommon. It reports through
                    // loLdcommon.gcErrormessage, which is why the next check reads that field and
                    // not only the returned table.
                    DataTable settlementmaster = loLdAddon.getSettlementmaster(tnDatasessionid, lnProductsegment, tcExchangecode, tcBooktypecode, tnSettlement, DateTime.Now, loLdcommon);
                    // getSettlementmaster reports success through gcErrormessage starting with
                    // "OK". A message shorter than two characters makes Substring throw, and the
                    // catch turns that into a logged failure.
                    if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                    {
                        // Each of the three failure branches sets llResult to false instead of
                        // returning, so control reaches the final return after the finally block
                        // has run. In this branch gcErrormessage keeps whatever text
                        // getSettlementmaster left.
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
                        llResult = false;
                    }
                    else if (settlementmaster.Rows.Count == 0)
                    {
                        // A settlement that the lookup reports as OK but that comes back with no
                        // rows is treated as invalid. Beyond this count, the settlement rows are
                        // not read anywhere in the method.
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
                        llResult = false;
                    }
                    else if (!File.Exists(tcPayinxmlfile))
                    {
                        // File.Exists also returns false for a null or empty path or for one the
                        // process cannot access. All of these surface as this message, with the
                        // path placed between "Invalid file " and ":(".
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
                        llResult = false;
                    }
                    else
                    {
                        // DataTable.ReadXml does not infer a schema, so the XML must carry one,
                        // such as the inline schema written by XmlWriteMode.WriteSchema. The
                        // column names it defines must match the names read below, or the row
                        // indexer throws and the catch reports it.
                        dataTable.ReadXml(tcPayinxmlfile);
                        // loLdAddon is disposed as soon as the file is read, so on this path the
                        // object the caller passed is unusable afterwards. Setting the parameter
                        // to null affects only the local copy, and the failure branches above
                        // leave it undisposed.
                        if (loLdAddon != null)
                        {
                            loLdAddon.Dispose();
                        }
                        loLdAddon = null;
                        checked
                        {
                            // These lists run in parallel, so index k across all of them forms the
                            // k-th inserted row. Every file row i adds one entry to each list at
                            // index 2i and another at 2i+1, which keeps their lengths equal.
                            List<string> lstboid = new List<string>();
                            List<string> lstisin = new List<string>();
                            List<int> lstquantity = new List<int>();
                            List<string> lstdptype = new List<string>();
                            List<string> lstdpid = new List<string>();
                            List<string> lstpoolid = new List<string>();
                            List<DateTime> lsttransactiondate = new List<DateTime>();
                            List<DateTime> lstuploaddate = new List<DateTime>();
                            List<string> lstorderno = new List<string>();
                            List<string> lsttradeid = new List<string>();
                            List<int> lstinstructiontype = new List<int>();
                            List<string> lstexchangecount = new List<string>();
                            // The two rate lists hold the rate in opposite slots. The first row
                            // puts isinrate in lstisinrate and 0.0 in lstisinrate1, and the second
                            // row does the reverse.
                            List<double> lstisinrate = new List<double>();
                            List<double> lstisinrate1 = new List<double>();
                            List<long> lstsettlementno = new List<long>();
                            List<long> lstsettlementno1 = new List<long>();
                            List<long> lstparticipantcd = new List<long>();
                            List<string> lstcltrefno = new List<string>();
                            List<string> lstcursegmenttype = new List<string>();
                            List<string> lstdirection = new List<string>();
                            List<DateTime> lstexpectedpayoutdate = new List<DateTime>();
                            List<string> lstactiontype = new List<string>();
                            List<int> lstactivestatus = new List<int>();
                            List<int> lstrelationship = new List<int>();
                            List<long> lstparticipantcode = new List<long>();
                            // lcCltrefno lives outside the loop but is reassigned from pay_out_id
                            // at the start of every pass, so no value carries over between file
                            // rows.
                            string lcCltrefno = string.Empty;
                            // With an empty file the loop does not run. The lists
                            // stay empty, the insert is skipped, the empty transaction is
                            // committed, and the result reports "00Uploaded  :0".
                            for (int i = 0; i <= dataTable.Rows.Count - 1; i++)
                            {
                                // Convert.ToDateTime parses text with the current culture and
                                // throws on DBNull, so a missing or badly formed date_pay_out
                                // aborts the whole upload before any transaction starts. The
                                // yyyyMMdd round trip keeps only the calendar date, so a value
                                // carrying a time of 15:30 becomes midnight of that day.
                                DateTime ldDatepayout = Convert.ToDateTime(dataTable.Rows[i]["date_pay_out"]);
                                DateTime ldTransactiondate = DateTime.ParseExact(ldDatepayout.ToString("yyyyMMdd"), "yyyyMMdd", new CultureInfo("en-IN"));
                                // date_pay_out is read again, so ldTransactiondate and ldPayoutdate always
                                // hold the same date.
                                ldDatepayout = Convert.ToDateTime(dataTable.Rows[i]["date_pay_out"]);
                                DateTime ldPayoutdate = DateTime.ParseExact(ldDatepayout.ToString("yyyyMMdd"), "yyyyMMdd", new CultureInfo("en-IN"));
                                // cltrefno starts as pay_out_id and stays so unless the empty
                                // record_type rules below replace it with "PA" or "CD". Both rows
                                // of the pair get the same final value.
                                lcCltrefno = Convert.ToString(dataTable.Rows[i]["pay_out_id"]);
                                // The direction computed here applies only to the second row of
                                // the pair; the first row always gets "A".
                                string lcDirection = "A";
                                // The expected payout date defaults to tdPayoutdate reduced to its
                                // date, and it is used only for the second row. For rows with an
                                // empty record_type it is replaced by tdDeliveryoutdate, which is
                                // used as passed, time included.
                                DateTime ldExpectedpayoutdate = DateTime.ParseExact(tdPayoutdate.ToString("yyyyMMdd"), "yyyyMMdd", new CultureInfo("en-IN"));
                                // active_status must convert to an int. For type 10 rows matched
                                // below it is overwritten with 1, and the resulting value goes to
                                // both rows of the pair.
                                int lnActivestatus = Convert.ToInt32(dataTable.Rows[i]["active_status"]);
                                // Convert.ToString turns DBNull into an empty string, so a missing
                                // record_type counts as empty and enters this branch.
                                if (string.IsNullOrEmpty(Convert.ToString(dataTable.Rows[i]["record_type"])))
                                {
                                    // The two fields are compared as text. drcr_type "X" with
                                    // counterparty_id "X" keeps "A", while "X" against "Y" gives
                                    // "C".
                                    if (Convert.ToString(dataTable.Rows[i]["drcr_type"]) != Convert.ToString(dataTable.Rows[i]["counterparty_id"]))
                                    {
                                        lcDirection = "C";
                                    }
                                    // Type 10 with direction "A" gives cltrefno "PA" and active
                                    // status 1, and type 3, 5 or 9 with "A" gives "PA" only. Types
                                    // 2, 4, 11 and 18 with "A" give "CD". With "C", every type
                                    // keeps pay_out_id. The | operator evaluates all four
                                    // comparisons, which have no side effects.
                                    if ((lnInstructiontype == 3 | lnInstructiontype == 5 | lnInstructiontype == 10 | lnInstructiontype == 9) && lcDirection == "A")
                                    {
                                        lcCltrefno = "PA";
                                        if (lnInstructiontype == 10)
                                        {
                                            lnActivestatus = 1;
                                        }
                                    }
                                    else if (lcDirection == "A")
                                    {
                                        lcCltrefno = "CD";
                                    }
                                    ldExpectedpayoutdate = tdDeliveryoutdate;
                                }
                                // The first row of the pair takes exchange_count_id, puts the rate
                                // in INSTRUCTION_ISINRATE, and sets SETTLEMENT_NO1 one above
                                // settlement_no. It also gets direction "A", action "P",
                                // relationship and dp_type from the file, the participant code,
                                // and the file's payout date as its expected payout date.
                                lstboid.Add(Convert.ToString(dataTable.Rows[i]["bo_id"]));
                                lstisin.Add(Convert.ToString(dataTable.Rows[i]["isin"]));
                                // Quantity must fit an int, so a larger value throws
                                // OverflowException from Convert.ToInt32.
                                lstquantity.Add(Convert.ToInt32(dataTable.Rows[i]["quantity"]));
                                lstsettlementno.Add(Convert.ToInt64(dataTable.Rows[i]["settlement_no"]));
                                // For example, settlement_no 100 gives SETTLEMENT_NO1 101 here and
                                // 102 on the second row, while SETTLEMENT_NO stays 100 on both.
                                lstsettlementno1.Add(Convert.ToInt64(dataTable.Rows[i]["settlement_no"]) + 1L);
                                lstdpid.Add(Convert.ToString(dataTable.Rows[i]["dp_id"]));
                                lstexchangecount.Add(Convert.ToString(dataTable.Rows[i]["exchange_count_id"]));
                                lsttransactiondate.Add(ldTransactiondate);
                                lstuploaddate.Add(ldPayoutdate);
                                lstpoolid.Add(Convert.ToString(dataTable.Rows[i]["pool_id"]));
                                lstisinrate.Add(Convert.ToDouble(dataTable.Rows[i]["isinrate"]));
                                lstisinrate1.Add(0.0);
                                lstorderno.Add(Convert.ToString(dataTable.Rows[i]["order_no"]));
                                lsttradeid.Add(Convert.ToString(dataTable.Rows[i]["trade_id"]));
                                // Filled with participantcd but never bound, as is lstparticipantcd on the
                                // second row. lstparticipantcode below is what the insert uses.
                                lstparticipantcd.Add(Convert.ToInt64(dataTable.Rows[i]["participantcd"]));
                                // The first row's direction is fixed at "A", whatever drcr_type
                                // and counterparty_id hold.
                                lstdirection.Add("A");
                                lstexpectedpayoutdate.Add(ldPayoutdate);
                                lstcursegmenttype.Add(Convert.ToString(dataTable.Rows[i]["clientid"]));
                                lstcltrefno.Add(lcCltrefno);
                                lstactiontype.Add("P");
                                lstinstructiontype.Add(lnInstructiontype);
                                lstrelationship.Add(Convert.ToInt32(dataTable.Rows[i]["relationship"]));
                                lstdptype.Add(Convert.ToString(dataTable.Rows[i]["dp_type"]));
                                lstactivestatus.Add(lnActivestatus);
                                lstparticipantcode.Add(Convert.ToInt64(dataTable.Rows[i]["participantcd"]));
                                // The second row of the pair reuses bo_id, isin, quantity,
                                // settlement_no, dp_id, pool_id and clientid. It swaps in
                                // counterparty_id, moves the rate to INSTRUCTION_ISIN_RATE1, and
                                // takes record_type as ORDER_NO, trade_day_1 as TRADE_ID,
                                // client_code as RELATIONSHIP and market_type as DP_TYPE. It also
                                // gets action_type from the file, the computed direction and
                                // expected payout date, and participant code 0.
                                lstboid.Add(Convert.ToString(dataTable.Rows[i]["bo_id"]));
                                lstisin.Add(Convert.ToString(dataTable.Rows[i]["isin"]));
                                lstquantity.Add(Convert.ToInt32(dataTable.Rows[i]["quantity"]));
                                lstsettlementno.Add(Convert.ToInt64(dataTable.Rows[i]["settlement_no"]));
                                lstsettlementno1.Add(Convert.ToInt64(dataTable.Rows[i]["settlement_no"]) + 2L);
                                lstdpid.Add(Convert.ToString(dataTable.Rows[i]["dp_id"]));
                                lstexchangecount.Add(Convert.ToString(dataTable.Rows[i]["counterparty_id"]));
                                lsttransactiondate.Add(ldTransactiondate);
                                lstuploaddate.Add(ldPayoutdate);
                                lstpoolid.Add(Convert.ToString(dataTable.Rows[i]["pool_id"]));
                                lstisinrate.Add(0.0);
                                lstisinrate1.Add(Convert.ToDouble(dataTable.Rows[i]["isinrate"]));
                                // record_type becomes ORDER_NO of the second row whether it is
                                // empty or not, so rows that took the empty-record-type branch
                                // insert an empty ORDER_NO there.
                                lstorderno.Add(Convert.ToString(dataTable.Rows[i]["record_type"]));
                                lsttradeid.Add(Convert.ToString(dataTable.Rows[i]["trade_day_1"]));
                                lstparticipantcd.Add(0L);
                                lstdirection.Add(lcDirection);
                                lstexpectedpayoutdate.Add(ldExpectedpayoutdate);
                                lstcursegmenttype.Add(Convert.ToString(dataTable.Rows[i]["clientid"]));
                                lstcltrefno.Add(lcCltrefno);
                                lstactiontype.Add(Convert.ToString(dataTable.Rows[i]["action_type"]));
                                lstinstructiontype.Add(lnInstructiontype);
                                // client_code must convert to an int because it feeds the same
                                // relationship list as the first row's relationship value.
                                lstrelationship.Add(Convert.ToInt32(dataTable.Rows[i]["client_code"]));
                                lstdptype.Add(Convert.ToString(dataTable.Rows[i]["market_type"]));
                                lstactivestatus.Add(lnActivestatus);
                                lstparticipantcode.Add(0L);
                            }
                            // The transaction begins only after every file row has been converted,
                            // so a bad value in the XML fails before anything is written or any
                            // transaction exists.
                            oracleCommand.CommandType = CommandType.Text;
                            // Assigning the transaction to the command makes the insert run inside
                            // it, so the Commit below covers it.
                            oracleTransaction = loLdcommon.gcConn.BeginTransaction();
                            oracleCommand.Transaction = oracleTransaction;
                            // Binding by name lets the parameters be added in any order. Each
                            // parameter name below must equal a placeholder in the SQL without its
                            // colon, such as "exchangecount" for :exchangecount.
                            oracleCommand.BindByName = true;
                            // Each parameter is created once and later receives a whole array as
                            // its value.
                            OracleParameter loOraparaBoid = new OracleParameter("bo_id", OracleDbType.Char);
                            OracleParameter loOraparaIsin = new OracleParameter("isin", OracleDbType.Char);
                            OracleParameter loOraparaQuantity = new OracleParameter("quantity", OracleDbType.NChar);
                            OracleParameter loOraparaSettlementno = new OracleParameter("settlement_no", OracleDbType.NChar);
                            OracleParameter loOraparaSettlementno1 = new OracleParameter("settlement_no1", OracleDbType.NChar);
                            OracleParameter loOraparaDpid = new OracleParameter("dp_id", OracleDbType.Char);
                            OracleParameter loOraparaExchangecount = new OracleParameter("exchangecount", OracleDbType.Char);
                            OracleParameter loOraparaPoolid = new OracleParameter("pool_id", OracleDbType.Char);
                            // Only the rates and dates use typed parameters, and the other values,
                            // numbers included, are declared as Char or NChar.
                            OracleParameter loOraparaIsinrate = new OracleParameter("instruction_isinrate", OracleDbType.Double);
                            OracleParameter loOraparaIsinrate1 = new OracleParameter("instruction_isin_rate1", OracleDbType.Double);
                            OracleParameter loOraparaTradeid = new OracleParameter("trade_id", OracleDbType.Char);
                            OracleParameter loOraparaOrderno = new OracleParameter("order_no", OracleDbType.Char);
                            OracleParameter loOraparaDirection = new OracleParameter("direction", OracleDbType.Char);
                            OracleParameter loOraparaExpectedpayoutdate = new OracleParameter("expectedpayoutdate", OracleDbType.Date);
                            OracleParameter loOraparaTransactiondate = new OracleParameter("transaction_date", OracleDbType.Date);
                            OracleParameter loOraparaUploaddate = new OracleParameter("uploaddate", OracleDbType.Date);
                            OracleParameter loOraparaCltrefno = new OracleParameter("cltrefno", OracleDbType.Char);
                            OracleParameter loOraparaCursegmenttype = new OracleParameter("cursegmenttype", OracleDbType.Char);
                            OracleParameter loOraparaActiontype = new OracleParameter("action_type", OracleDbType.Char);
                            OracleParameter loOraparaInstructiontype = new OracleParameter("instructiontype", OracleDbType.NChar);
                            OracleParameter loOraparaRelationship = new OracleParameter("relationship", OracleDbType.NChar);
                            OracleParameter loOraparaDptype = new OracleParameter("dp_type", OracleDbType.Char);
                            OracleParameter loOraparaActivestatus = new OracleParameter("activestatus", OracleDbType.NChar);
                            OracleParameter loOraparaParticipantcode = new OracleParameter("participantcode", OracleDbType.NChar);
                            // With no file rows no INSERT is built, and lcSql stays empty for any
                            // later error log.
                            if (lstboid.Count > 0)
                            {
                                // gcFirmnumber is joined to "werks_nsdl" with no separator, so it
                                // forms the front part of the schema name that holds payin_upload.
                                lcSql += "INSERT INTO " + loLdcommon.gcFirmnumber;
                                lcSql += "werks_nsdl.payin_upload " + Environment.NewLine;
                                lcSql += "(" + Environment.NewLine;
                                lcSql += "BO_ID," + Environment.NewLine;
                                lcSql += "ISIN," + Environment.NewLine;
                                lcSql += "QUANTITY," + Environment.NewLine;
                                lcSql += "SETTLEMENT_NO," + Environment.NewLine;
                                lcSql += "SETTLEMENT_NO1," + Environment.NewLine;
                                lcSql += "TRANSACTION_DATE," + Environment.NewLine;
                                lcSql += "DP_TYPE," + Environment.NewLine;
                                lcSql += "DP_ID," + Environment.NewLine;
                                lcSql += "POOL_ID," + Environment.NewLine;
                                lcSql += "INSTRUCTION_ISINRATE," + Environment.NewLine;
                                lcSql += "INSTRUCTION_ISIN_RATE1," + Environment.NewLine;
                                lcSql += "TRADE_ID," + Environment.NewLine;
                                lcSql += "ORDER_NO," + Environment.NewLine;
                                lcSql += "INSTRUCTIONTYPE," + Environment.NewLine;
                                lcSql += "RELATIONSHIP," + Environment.NewLine;
                                lcSql += "EXCHANGE_COUNT_ID,ACTION_TYPE," + Environment.NewLine;
                                lcSql += "ACTIVE_STATUS," + Environment.NewLine;
                                lcSql += "DIRECTION ," + Environment.NewLine;
                                // CREATED_BY is the literal 1, and both CREATED_DT and
                                // UPLOAD_DT_TM take sysdate, which is the database server's clock
                                // and not the client's.
                                lcSql += "CREATED_BY," + Environment.NewLine;
                                lcSql += "CREATED_DT," + Environment.NewLine;
                                lcSql += "UPLOAD_DT_TM," + Environment.NewLine;
                                lcSql += "EXPECTED_PAYOUT_DATE," + Environment.NewLine;
                                lcSql += "CURSEGMENT_TYPE," + Environment.NewLine;
                                lcSql += "CLTREFNO," + Environment.NewLine;
                                lcSql += "DEPOSITORY_PARTICIPANTCODE," + Environment.NewLine;
                                lcSql += "BLOCK_RECORD" + Environment.NewLine;
                                lcSql += ") " + Environment.NewLine;
                                lcSql += "values(:bo_id," + Environment.NewLine;
                                lcSql += ":isin," + Environment.NewLine;
                                lcSql += ":quantity," + Environment.NewLine;
                                lcSql += ":settlement_no," + Environment.NewLine;
                                lcSql += ":settlement_no1," + Environment.NewLine;
                                lcSql += ":transaction_date," + Environment.NewLine;
                                lcSql += ":dp_type," + Environment.NewLine;
                                lcSql += ":dp_id," + Environment.NewLine;
                                lcSql += ":pool_id," + Environment.NewLine;
                                lcSql += ":instruction_isinrate," + Environment.NewLine;
                                lcSql += ":instruction_isin_rate1," + Environment.NewLine;
                                lcSql += ":trade_id," + Environment.NewLine;
                                lcSql += ":order_no," + Environment.NewLine;
                                lcSql += ":instructiontype," + Environment.NewLine;
                                lcSql += ":relationship," + Environment.NewLine;
                                lcSql += ":exchangecount,:action_type," + Environment.NewLine;
                                lcSql += ":activestatus," + Environment.NewLine;
                                lcSql += ":direction," + Environment.NewLine;
                                lcSql += "1," + Environment.NewLine;
                                lcSql += "sysdate," + Environment.NewLine;
                                lcSql += "sysdate," + Environment.NewLine;
                                lcSql += ":expectedpayoutdate," + Environment.NewLine;
                                lcSql += ":cursegmenttype," + Environment.NewLine;
                                lcSql += ":cltrefno," + Environment.NewLine;
                                // tnBlockrecord is written into the SQL text as a literal rather
                                // than bound, so every row of the batch gets the same
                                // BLOCK_RECORD. An int renders as plain digits, with a leading
                                // minus sign if it is negative.
                                lcSql += " :participantcode, " + tnBlockrecord.ToString() + Environment.NewLine;
                                lcSql += ")";
                                oracleCommand.CommandText = lcSql;
                                // The array size comes from lstexchangecount. This only works because every
                                // bound list has the same length, two per file row.
                                oracleCommand.ArrayBindCount = lstexchangecount.Count;
                                oracleCommand.BindByName = true;
                                // Clearing first means the command carries only the parameters
                                // added here.
                                oracleCommand.Parameters.Clear();
                                // Each Value is an array whose length must equal ArrayBindCount.
                                // ExecuteNonQuery then sends all rows in one call, and if any row
                                // fails the exception skips the Commit below.
                                oracleCommand.Parameters.Add(loOraparaBoid).Value = lstboid.ToArray();
                                oracleCommand.Parameters.Add(loOraparaIsin).Value = lstisin.ToArray();
                                oracleCommand.Parameters.Add(loOraparaQuantity).Value = lstquantity.ToArray();
                                oracleCommand.Parameters.Add(loOraparaSettlementno).Value = lstsettlementno.ToArray();
                                oracleCommand.Parameters.Add(loOraparaSettlementno1).Value = lstsettlementno1.ToArray();
                                oracleCommand.Parameters.Add(loOraparaTransactiondate).Value = lsttransactiondate.ToArray();
                                oracleCommand.Parameters.Add(loOraparaDpid).Value = lstdpid.ToArray();
                                oracleCommand.Parameters.Add(loOraparaExchangecount).Value = lstexchangecount.ToArray();
                                oracleCommand.Parameters.Add(loOraparaPoolid).Value = lstpoolid.ToArray();
                                oracleCommand.Parameters.Add(loOraparaIsinrate).Value = lstisinrate.ToArray();
                                oracleCommand.Parameters.Add(loOraparaIsinrate1).Value = lstisinrate1.ToArray();
                                oracleCommand.Parameters.Add(loOraparaTradeid).Value = lsttradeid.ToArray();
                                oracleCommand.Parameters.Add(loOraparaOrderno).Value = lstorderno.ToArray();
                                oracleCommand.Parameters.Add(loOraparaParticipantcode).Value = lstparticipantcode.ToArray();
                                oracleCommand.Parameters.Add(loOraparaDirection).Value = lstdirection.ToArray();
                                oracleCommand.Parameters.Add(loOraparaExpectedpayoutdate).Value = lstexpectedpayoutdate.ToArray();
                                oracleCommand.Parameters.Add(loOraparaCltrefno).Value = lstcltrefno.ToArray();
                                oracleCommand.Parameters.Add(loOraparaCursegmenttype).Value = lstcursegmenttype.ToArray();
                                oracleCommand.Parameters.Add(loOraparaActiontype).Value = lstactiontype.ToArray();
                                oracleCommand.Parameters.Add(loOraparaInstructiontype).Value = lstinstructiontype.ToArray();
                                oracleCommand.Parameters.Add(loOraparaRelationship).Value = lstrelationship.ToArray();
                                oracleCommand.Parameters.Add(loOraparaDptype).Value = lstdptype.ToArray();
                                oracleCommand.Parameters.Add(loOraparaActivestatus).Value = lstactivestatus.ToArray();
                                oracleCommand.ExecuteNonQuery();
                            }
                            // For example, a file with 5 records inserts 10 rows, yet the message
                            // reads "00Uploaded  :5" because it counts file rows. The "00" prefix
                            // marks success, while the catch starts its message with "3".
                            oracleTransaction.Commit();
                            loLdcommon.gcErrormessage = "00Uploaded  :" + dataTable.Rows.Count;
                            // The connection is closed on success just as on the failure branches,
                            // and the finally block then disposes it.
                            if (loLdcommon.gcConn.State == ConnectionState.Open)
                            {
                                loLdcommon.gcConn.Close();
                            }
                            // The transaction is disposed only after Commit has succeeded.
                            if (oracleTransaction != null)
                            {
                                oracleTransaction.Dispose();
                            }
                            oracleTransaction = null;
                            if (oracleCommand != null)
                            {
                                // The command's parameter collection is cleared before the command
                                // is disposed, and the parameter objects themselves are disposed
                                // one by one below.
                                oracleCommand.Parameters.Clear();
                            }
                            if (oracleCommand != null)
                            {
                                oracleCommand.Dispose();
                            }
                            oracleCommand = null;
                            if (settlementmaster != null)
                            {
                                // On this path the settlement table is cleared and then disposed,
                                // while the failure branches above dispose it without clearing.
                                settlementmaster.Rows.Clear();
                            }
                            if (settlementmaster != null)
                            {
                                settlementmaster.Dispose();
                            }
                            // The parameter objects are disposed and then nulled individually, and
                            // only on this success path.
                            if (loOraparaBoid != null)
                            {
                                loOraparaBoid.Dispose();
                            }
                            if (loOraparaIsin != null)
                            {
                                loOraparaIsin.Dispose();
                            }
                            if (loOraparaQuantity != null)
                            {
                                loOraparaQuantity.Dispose();
                            }
                            if (loOraparaSettlementno != null)
                            {
                                loOraparaSettlementno.Dispose();
                            }
                            if (loOraparaSettlementno1 != null)
                            {
                                loOraparaSettlementno1.Dispose();
                            }
                            if (loOraparaDpid != null)
                            {
                                loOraparaDpid.Dispose();
                            }
                            if (loOraparaExchangecount != null)
                            {
                                loOraparaExchangecount.Dispose();
                            }
                            if (loOraparaPoolid != null)
                            {
                                loOraparaPoolid.Dispose();
                            }
                            if (loOraparaIsinrate != null)
                            {
                                loOraparaIsinrate.Dispose();
                            }
                            if (loOraparaIsinrate1 != null)
                            {
                                loOraparaIsinrate1.Dispose();
                            }
                            if (loOraparaTradeid != null)
                            {
                                loOraparaTradeid.Dispose();
                            }
                            if (loOraparaOrderno != null)
                            {
                                loOraparaOrderno.Dispose();
                            }
                            if (loOraparaDirection != null)
                            {
                                loOraparaDirection.Dispose();
                            }
                            if (loOraparaExpectedpayoutdate != null)
                            {
                                loOraparaExpectedpayoutdate.Dispose();
                            }
                            if (loOraparaTransactiondate != null)
                            {
                                loOraparaTransactiondate.Dispose();
                            }
                            if (loOraparaUploaddate != null)
                            {
                                loOraparaUploaddate.Dispose();
                            }
                            if (loOraparaCltrefno != null)
                            {
                                loOraparaCltrefno.Dispose();
                            }
                            if (loOraparaCursegmenttype != null)
                            {
                                loOraparaCursegmenttype.Dispose();
                            }
                            if (loOraparaActiontype != null)
                            {
                                loOraparaActiontype.Dispose();
                            }
                            if (loOraparaInstructiontype != null)
                            {
                                loOraparaInstructiontype.Dispose();
                            }
                            if (loOraparaRelationship != null)
                            {
                                loOraparaRelationship.Dispose();
                            }
                            if (loOraparaDptype != null)
                            {
                                loOraparaDptype.Dispose();
                            }
                            if (loOraparaActivestatus != null)
                            {
                                loOraparaActivestatus.Dispose();
                            }
                            if (loOraparaParticipantcode != null)
                            {
                                loOraparaParticipantcode.Dispose();
                            }
                            loOraparaBoid = null;
                            loOraparaIsin = null;
                            loOraparaQuantity = null;
                            loOraparaSettlementno = null;
                            loOraparaSettlementno1 = null;
                            loOraparaDpid = null;
                            loOraparaExchangecount = null;
                            loOraparaPoolid = null;
                            loOraparaIsinrate = null;
                            loOraparaIsinrate1 = null;
                            loOraparaTradeid = null;
                            loOraparaOrderno = null;
                            loOraparaDirection = null;
                            loOraparaExpectedpayoutdate = null;
                            loOraparaTransactiondate = null;
                            loOraparaCltrefno = null;
                            loOraparaCursegmenttype = null;
                            loOraparaActiontype = null;
                            loOraparaInstructiontype = null;
                            loOraparaRelationship = null;
                            loOraparaDptype = null;
                            loOraparaActivestatus = null;
                            loOraparaParticipantcode = null;
                            // Clearing and dropping the lists only releases memory, because the
                            // inserted data is already committed.
                            lstboid.Clear();
                            lstisin.Clear();
                            lstquantity.Clear();
                            lstdptype.Clear();
                            lstdpid.Clear();
                            lstpoolid.Clear();
                            lsttransactiondate.Clear();
                            lstuploaddate.Clear();
                            lstorderno.Clear();
                            lsttradeid.Clear();
                            lstinstructiontype.Clear();
                            lstexchangecount.Clear();
                            lstisinrate.Clear();
                            lstisinrate1.Clear();
                            lstsettlementno.Clear();
                            lstsettlementno1.Clear();
                            lstparticipantcd.Clear();
                            lstcltrefno.Clear();
                            lstcursegmenttype.Clear();
                            lstdirection.Clear();
                            lstexpectedpayoutdate.Clear();
                            lstactiontype.Clear();
                            lstactivestatus.Clear();
                            lstrelationship.Clear();
                            lstparticipantcode.Clear();
                            lstboid = null;
                            lstisin = null;
                            lstquantity = null;
                            lstdptype = null;
                            lstdpid = null;
                            lstpoolid = null;
                            lsttransactiondate = null;
                            lstuploaddate = null;
                            lstorderno = null;
                            lsttradeid = null;
                            lstinstructiontype = null;
                            lstexchangecount = null;
                            lstisinrate = null;
                            lstisinrate1 = null;
                            lstsettlementno = null;
                            lstsettlementno1 = null;
                            lstparticipantcd = null;
                            lstcltrefno = null;
                            lstcursegmenttype = null;
                            lstdirection = null;
                            lstexpectedpayoutdate = null;
                            lstactiontype = null;
                            lstactivestatus = null;
                            lstrelationship = null;
                            lstparticipantcode = null;
                            // The file's data table is released last, after its row count has been
                            // used for the status message.
                            if (dataTable != null)
                            {
                                dataTable.Rows.Clear();
                            }
                            if (dataTable != null)
                            {
                                dataTable.Dispose();
                            }
                            dataTable = null;
                            // This is the only place where llResult becomes true.
                            llResult = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The line number is taken from the first "line N" in the stack trace, which
                    // appears only when debug symbols are present. Otherwise lnErrorLine stays 0.
                    int lnErrorLine = 0;
                    if (Regex.IsMatch(ex.StackTrace, "line\\s+(\\d+)"))
                    {
                        // A match at position 0 would mean the trace begins with "line". That case
                        // is ignored, and the line stays 0.
                        if (Regex.Match(ex.StackTrace, "line\\s+(\\d+)").Index > 0)
                        {
                            lnErrorLine = Convert.ToInt32(Regex.Match(ex.StackTrace, "line\\s+(\\d+)").Groups[1].Value);
                        }
                    }
                    loLdcommon.gcErrormessage = "3" + ex.Message + Environment.NewLine + "3" + MethodInfo.GetCurrentMethod().Name + "3" + lnErrorLine;
                    // The log call receives the method name, the stack trace, the message just
                    // built, the firm number, the user id and lcSql. lcSql holds the INSERT text
                    // only if the failure came after it was built.
                    loLdcommon.WriteToErrorLog(MethodInfo.GetCurrentMethod().Name, ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, lcSql);
                    // The catch closes the connection. An exception thrown by the insert lands
                    // here before Commit is reached, so that batch is not committed.
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    llResult = false;
                    return llResult;
                }
                finally
                {
                    // This runs on every return path, including the early ones. If gcConn is
                    // already null, this throws a NullReferenceException that replaces the
                    // method's result.
                    loLdcommon.moDataadapter?.Dispose();
                    loLdcommon.moDataadapter = null;
                    // Because the connection is disposed and set to null here, a caller must give
                    // loLdcommon a new open connection before its next database call.
                    loLdcommon.gcConn.Dispose();
                    loLdcommon.gcConn = null;
                }
                // This return is reached by the three validation failures and by the success path,
                // after the finally block has run.
                return llResult;
            }
        }
    }
}
