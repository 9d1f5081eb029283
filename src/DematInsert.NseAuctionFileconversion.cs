/*
 * Converts an exchange auction trade file into a comma-separated text file and returns the parsed
 * auction report table. It works over one Oracle connection held by the Ldcommon object and
 * reports status through that object's gcErrormessage. The method validates its inputs and loads
 * exchange parameters, settlement rows and entity holdings. It then reads the auction file into an
 * in-memory trade table, may overwrite trade values from a second file, and builds auto-close
 * values from the report file. Trade values are raised by STT and penalty percentages, and each
 * trade is written out, split across matching holdings where any exist. Every path through the try
 * block ends in a finally that disposes the shared data adapter and connection.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BLL;
using System.Reflection;
using Oracle.ManagedDataAccess.Client;

namespace DematInsertion
{
    public partial class DematInsert : BllDisposable
    {

        /// <summary>
        /// Returns the report table built from tcReportfile. The trade rows come back through
        /// tblTrdoutput and the written file's full path through tcFileName. On any failure it
        /// returns null, leaves tblTrdoutput null and puts the reason in loLdcommon.gcErrormessage;
        /// success sets that message to "OK" plus the trade row count. tnCommonfileformat chooses
        /// the input layout: 0 is the 34-column file and 1 the 46-column one, and any value other
        /// than 0 is read with the 46-column mapping.
        /// </summary>
        public DataTable NseAuctionFileconversion(int tnDatasessionid, string tcExchangecode, string tcBooktypecode, int tnSettlement, Ldcommon.ldclasslibrary loLdcommon, string tcAuctionfile, string tcReportfile, DateTime tdTransactiondate, string tcFilepath, string tcBackend, string tcBooktype, string tcExchangeOperation, LdAddon.ldclasslibrary loLdAddon, int tnCreditcloseout, double tnPenaltyamount, int tnCsvfile, int tnFtpfileselection, double tnSttcharges, out DataTable tblTrdoutput, out string tcFileName, int tnAddDollar, string tcFobgfile, int tnCommonfileformat)
        {
            //initial assignment of out
            tblTrdoutput = null;
            // Both out parameters have to be assigned before any return, including the early
            // returns below, so they start empty here.
            tcFileName = String.Empty;
            //initial client session checking
            if (Environment.Is64BitOperatingSystem)
            {
                // Only a 32-bit process on a 64-bit operating system is rejected; on a 32-bit
                // operating system this check passes.
                if (!Environment.Is64BitProcess)
                {
                    loLdcommon.gcErrormessage = "Please set the Solution platform to x64/AnyCPU for Dematinsertion dll";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    // This return and the one below happen before the try block, so the finally
                    // clause does not run and the data adapter and connection object stay on
                    // loLdcommon.
                    return null;
                }
            }
            //if connection is not open 
            if (loLdcommon.gcConn.State != ConnectionState.Open)
            {
                // gcConn itself must not be null here; a null connection, such as one left by a
                // previous call's finally block, throws before the try and reaches no catch in
                // this method.
                loLdcommon.gcErrormessage = "Bad connection";
                return null;
            }

            // ldtbl receives the parsed report file and is the return value. ldtbl1 holds the
            // settlement master rows, ldtbl2 the trade rows that become tblTrdoutput, and ldtbl3
            // rows read from the upload tables.
            DataTable ldtbl = new DataTable();
            DataTable ldtbl1 = new DataTable();
            DataTable ldtbl2 = new DataTable();
            DataTable ldtbl3 = new DataTable();
            // Keeps the last per-unit value computed from the second input file, so the error log
            // written in the catch block can show it.
            double ldbauction = 0;
            // The reader and writer are declared outside the try so the catch block can close
            // whichever one is open when an exception occurs.
            StreamWriter sw = null;
            StreamReader reader = null;
            String cSqlstring = String.Empty;

            try
            {
                //check if exchange operation is for auction
                if (tcExchangeOperation.Trim() != Constants.gc_auction_operation)
                {
                    // A null tcExchangeOperation throws at the Trim call above, so it is reported
                    // through the catch block rather than with this message.
                    loLdcommon.gcErrormessage = "Auction file conversion properties not set";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    // Each early return inside the try repeats this cleanup of the tables, reader
                    // and writer created so far. The finally block still runs afterwards and
                    // disposes the data adapter and the connection.
                    ldtbl2?.Rows?.Clear();
                    ldtbl2?.Dispose();
                    ldtbl3?.Rows?.Clear();
                    ldtbl3?.Dispose();
                    ldtbl1?.Rows?.Clear();
                    ldtbl1?.Dispose();
                    reader?.Dispose();
                    sw?.Dispose();
                    return null;
                }

                //check if penalty amount is not less than 0
                if (tnPenaltyamount < 0)
                {
                    // Zero is accepted; a positive amount is applied later as a percentage of each
                    // trade's valuearising.
                    loLdcommon.gcErrormessage = "Penalty Amount cannot be less than 0.";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    ldtbl2?.Rows?.Clear();
                    ldtbl2?.Dispose();
                    ldtbl3?.Rows?.Clear();
                    ldtbl3?.Dispose();
                    ldtbl1?.Rows?.Clear();
                    ldtbl1?.Dispose();
                    reader?.Dispose();
                    sw?.Dispose();
                    return null;
                }
                //check whether auction file is blank or not
                if (string.IsNullOrEmpty(tcAuctionfile))
                {
                    // Only the auction file is mandatory. The report file and the second input
                    // file are optional, and a blank path for either one skips its block.
                    loLdcommon.gcErrormessage = "Auction file cannot be blank";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    ldtbl2?.Rows?.Clear();
                    ldtbl2?.Dispose();
                    ldtbl3?.Rows?.Clear();
                    ldtbl3?.Dispose();
                    ldtbl1?.Rows?.Clear();
                    ldtbl1?.Dispose();
                    reader?.Dispose();
                    sw?.Dispose();
                    return null;
                }
                // Check if auction file exists.
                if (!File.Exists(tcAuctionfile))
                {
                    // The path is checked once here; if the file disappears before it is opened,
                    // File.OpenText throws and the catch block reports the error.
                    loLdcommon.gcErrormessage = "Auction file " + tcAuctionfile + " does not exists. Please place file at the same place before processing";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    ldtbl2?.Rows?.Clear();
                    ldtbl2?.Dispose();
                    ldtbl3?.Rows?.Clear();
                    ldtbl3?.Dispose();
                    ldtbl1?.Rows?.Clear();
                    ldtbl1?.Dispose();
                    reader?.Dispose();
                    sw?.Dispose();
                    return null;
                }
                // Check if auction report file exists.
                if (!String.IsNullOrEmpty(tcReportfile) && !File.Exists(tcReportfile))
                {
                    // A blank report path skips this check, but a non-blank path has to point at
                    // an existing file.
                    loLdcommon.gcErrormessage = "Auction report file " + tcReportfile + " does not exists. Please place file at the same place before processing";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    ldtbl2?.Rows?.Clear();
                    ldtbl2?.Dispose();
                    ldtbl3?.Rows?.Clear();
                    ldtbl3?.Dispose();
                    ldtbl1?.Rows?.Clear();
                    ldtbl1?.Dispose();
                    reader?.Dispose();
                    sw?.Dispose();
                    return null;
                }



                // Only the first row of this result is read later, for the client value that
                // decides which trades may be raised to the auction auto-close value.
                DataTable ldtbl_exchangeparameters = loLdAddon.getExchangeparameter(2, 1, "", "", "N", Constants.gc_auction_operation, tcExchangecode, "", loLdcommon);
                // The helper calls signal success by leaving gcErrormessage starting with "OK".
                // Any other text is treated as a failure and passed to the caller as the helper
                // left it. A message shorter than two characters makes Substring throw, which ends
                // in the catch block.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    ldtbl2?.Rows?.Clear();
                    ldtbl2?.Dispose();
                    ldtbl_exchangeparameters?.Rows?.Clear();
                    ldtbl_exchangeparameters?.Dispose();
                    ldtbl3?.Rows?.Clear();
                    ldtbl3?.Dispose();
                    ldtbl1?.Rows?.Clear();
                    ldtbl1?.Dispose();
                    reader?.Dispose();
                    sw?.Dispose();
                    return null;
                }
                else if (ldtbl_exchangeparameters.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "BSDA Selection file conversion properties not defined in Exchange Parameters for the Exchange " + tcExchangecode;
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    ldtbl2?.Rows?.Clear();
                    ldtbl2?.Dispose();
                    ldtbl_exchangeparameters?.Rows?.Clear();
                    ldtbl_exchangeparameters?.Dispose();
                    ldtbl3?.Rows?.Clear();
                    ldtbl3?.Dispose();
                    ldtbl1?.Rows?.Clear();
                    ldtbl1?.Dispose();
                    reader?.Dispose();
                    sw?.Dispose();
                    return null;
                }


                // Product segment 5 is fixed here regardless of the tcBooktype argument.
                int lnProductsegment = 5;
                // The settlement lookup is given the current clock time rather than
                // tdTransactiondate. An empty result stops the conversion with the message below.
                ldtbl1 = loLdAddon.getSettlementmaster(tnDatasessionid, lnProductsegment, tcExchangecode, tcBooktypecode, tnSettlement, DateTime.Now, loLdcommon);
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    ldtbl2?.Rows?.Clear();
                    ldtbl2?.Dispose();
                    ldtbl_exchangeparameters?.Rows?.Clear();
                    ldtbl_exchangeparameters?.Dispose();
                    ldtbl3?.Rows?.Clear();
                    ldtbl3?.Dispose();
                    ldtbl1?.Rows?.Clear();
                    ldtbl1?.Dispose();
                    reader?.Dispose();
                    sw?.Dispose();
                    return null;
                }
                if (ldtbl1.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "No records found for BOOK TYPE";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    ldtbl2?.Rows?.Clear();
                    ldtbl2?.Dispose();
                    ldtbl_exchangeparameters?.Rows?.Clear();
                    ldtbl_exchangeparameters?.Dispose();
                    ldtbl3?.Rows?.Clear();
                    ldtbl3?.Dispose();
                    ldtbl1?.Rows?.Clear();
                    ldtbl1?.Dispose();
                    reader?.Dispose();
                    sw?.Dispose();
                    return null;
                }

                // Filled by the holdings query below. Its rows are changed in place while the
                // output is written, so it is disposed rather than returned.
                DataTable ldtbl_entity = new DataTable();

                cSqlstring = String.Empty;
                // Lists each entity's holdings for this exchange, book type and settlement series.
                // The quantity, client_code, participant and valuearising of these rows later
                // decide how each auction trade is split in the output file.
                cSqlstring = " select axsmain.vw_entity.entityname,  axsmain.vw_entity.entity_id ";
                cSqlstring = cSqlstring + " , axsmain.vw_entity.active,  axsmain.vw_entity.panno,  axsmain.vw_entity.branch_code,  axsmain.vw_entity.sub_broker ";
                cSqlstring = cSqlstring + ", axsmain.vw_entity.address1, axsmain.vw_entity.address2, axsmain.vw_entity.address3, axsmain.vw_entity.city, axsmain.vw_entity.state   ";
                cSqlstring = cSqlstring + ", axsmain.vw_entity.mobile1, axsmain.vw_entity.UCC, axsmain.vw_entity.email   ";
                cSqlstring = cSqlstring + ", axsmain.TBL_AXSM_EXCHANGE_DETAILS.security_code, axsmain.TBL_AXSM_EXCHANGE_DETAILS.quantity, axsmain.TBL_AXSM_ENTITY_EXCHANGE.client_code, axsmain.TBL_AXSM_ENTITY_EXCHANGE.participant, axsmain.TBL_AXSM_EXCHANGE_DETAILS.valuearising ";
                cSqlstring = cSqlstring + " FROM axsmain.vw_entity ";
                cSqlstring = cSqlstring + " INNER JOIN axsmain.TBL_AXSM_ENTITY_EXCHANGE on axsmain.TBL_AXSM_ENTITY_EXCHANGE.Entity_id = axsmain.vw_entity.entity_id ";
                cSqlstring = cSqlstring + " INNER JOIN axsmain.TBL_AXSM_EXCHANGE_DETAILS on axsmain.TBL_AXSM_ENTITY_EXCHANGE.Stock_No = axsmain.TBL_AXSM_EXCHANGE_DETAILS.Stock_No ";
                cSqlstring = cSqlstring + " WHERE firm_number=:firmnumber ";
                cSqlstring = cSqlstring + " AND axsmain.TBL_AXSM_EXCHANGE_DETAILS.Exchange_code=:exchangecode ";
                cSqlstring = cSqlstring + " AND axsmain.TBL_AXSM_EXCHANGE_DETAILS.Booktype_code=:booktypecode ";
                cSqlstring = cSqlstring + " AND axsmain.TBL_AXSM_EXCHANGE_DETAILS.settlement_series=:settlement ";
                cSqlstring = cSqlstring + "  ";

                // BindByName is set because the Oracle provider binds parameters by position by
                // default. With it set, the names added below must match the :firmnumber,
                // :exchangecode, :booktypecode and :settlement placeholders.
                OracleCommand loEntitycommand = new OracleCommand(cSqlstring, loLdcommon.gcConn);
                loEntitycommand.BindByName = true;
                loEntitycommand.Parameters.Add("firmnumber", loLdcommon.gcFirmnumber);
                loEntitycommand.Parameters.Add("exchangecode", tcExchangecode);
                loEntitycommand.Parameters.Add("booktypecode", tcBooktypecode);
                loEntitycommand.Parameters.Add("settlement", tnSettlement);
                // The adapter is stored on loLdcommon and replaced by each later query; the
                // finally block disposes whichever one is left.
                loLdcommon.moDataadapter = new OracleDataAdapter(loEntitycommand);
                loLdcommon.moDataadapter.Fill(ldtbl_entity);

                string FilePathToCreate;
                FilePathToCreate = string.Empty;

                // A null tcFilepath throws here and goes to the catch block. A blank or whitespace
                // path sends the output to the user's temporary folder.
                if (tcFilepath.Trim() == "")
                {
                    FilePathToCreate = Path.GetTempPath();
                }
                else
                {
                    FilePathToCreate = tcFilepath.Trim();
                }
                // A missing directory is created through loLdcommon before any file is written, so
                // an unusable path stops the run before any input file is opened.
                if (!Directory.Exists(FilePathToCreate))
                {
                    // This path sets no message of its own and does not close the connection
                    // directly; the finally block disposes it after the return.
                    if (!loLdcommon.Createdirectory(FilePathToCreate))
                    {
                        ldtbl2?.Rows?.Clear();
                        ldtbl2?.Dispose();
                        ldtbl_exchangeparameters?.Rows?.Clear();
                        ldtbl_exchangeparameters?.Dispose();
                        ldtbl3?.Rows?.Clear();
                        ldtbl3?.Dispose();
                        ldtbl_entity?.Rows?.Clear();
                        ldtbl_entity?.Dispose();
                        ldtbl1?.Rows?.Clear();
                        ldtbl1?.Dispose();
                        return null;
                    }
                }


                //structure of the auction trade table
                cSqlstring = String.Empty;
                // Selecting constants from dual with a condition that is never true returns no
                // rows. Fill therefore only creates the columns of the trade table, and quantity
                // is the one column defined from a number rather than an empty string.
                cSqlstring = " select '' as trd_date ";
                cSqlstring = cSqlstring + " 	, '' as trd_no ";
                cSqlstring = cSqlstring + " 	, '' as trd_time ";
                cSqlstring = cSqlstring + " 	, '' as security_code ";
                cSqlstring = cSqlstring + " 	, '' as series ";
                cSqlstring = cSqlstring + " 	, '' as participant ";
                cSqlstring = cSqlstring + " 	, '' as tmcode ";
                cSqlstring = cSqlstring + " 	, '' as client ";
                cSqlstring = cSqlstring + " 	, '' as no_of_sec ";
                cSqlstring = cSqlstring + " 	, '' as disc_of_qty ";
                cSqlstring = cSqlstring + " 	, '' as price ";
                cSqlstring = cSqlstring + " 	, '' as valuearising ";
                cSqlstring = cSqlstring + " 	, '' as open_close ";
                cSqlstring = cSqlstring + " 	, '' as ctcl_id ";
                cSqlstring = cSqlstring + " 	, '' as stp_flg ";
                cSqlstring = cSqlstring + " 	, '' as scsm_secid ";
                cSqlstring = cSqlstring + " 	, '' as brcode ";
                cSqlstring = cSqlstring + " 	, '' as order_no ";
                cSqlstring = cSqlstring + " 	, '' as custodianid ";
                cSqlstring = cSqlstring + " 	, '' as isin ";
                cSqlstring = cSqlstring + " 	, '' as symboltype ";
                cSqlstring = cSqlstring + " 	, '' as trade_type ";
                cSqlstring = cSqlstring + " 	, '' as order_status ";
                cSqlstring = cSqlstring + " 	, '' as order_type ";
                cSqlstring = cSqlstring + " 	, '' as invflag ";
                cSqlstring = cSqlstring + " 	, '' as settleflag ";
                cSqlstring = cSqlstring + " 	, '' as entityname ";
                cSqlstring = cSqlstring + " 	, '' as deliveryval ";
                cSqlstring = cSqlstring + " 	, '' as synchronizingential ";
                cSqlstring = cSqlstring + " 	, '' as bid_extime ";
                cSqlstring = cSqlstring + " 	, '' as ord_modtime ";
                cSqlstring = cSqlstring + " 	, '' as strike_time ";
                cSqlstring = cSqlstring + " 	, '' as ltp ";
                cSqlstring = cSqlstring + " 	, '' as bankclient ";
                cSqlstring = cSqlstring + " 	, '' as stt ";
                cSqlstring = cSqlstring + " 	, 0 as quantity ";
                cSqlstring = cSqlstring + "     from dual where 1 = 2 ";

                loLdcommon.moDataadapter = new OracleDataAdapter(cSqlstring, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(ldtbl2);

                // The first line is read and discarded as a header, so a file holding only a
                // header yields an empty trade table.
                reader = File.OpenText(tcAuctionfile);
                string hd = reader.ReadLine(); //this is the header

                while (reader.Peek() != -1)  // ie EndOfFile
                {
                    // Split does no quote handling, so a quoted value that contains a comma adds a
                    // field and the line fails the count check below.
                    var fields = reader.ReadLine().Split(',');

                    // Format 0 needs exactly 34 fields and format 1 exactly 46. A single bad line
                    // aborts the whole conversion, with nothing written yet. Values of
                    // tnCommonfileformat other than 0 and 1 skip this check.
                    if ((fields.Length != 34 && tnCommonfileformat == 0) || (fields.Length != 46 && tnCommonfileformat == 1))
                    {
                        if (tnCommonfileformat == 0)
                        {
                            loLdcommon.gcErrormessage = "NSE auction file conversion failed. Invalid number of columns in auction file";
                        }
                        else
                        {
                            loLdcommon.gcErrormessage = "NSE auction file conversion failed. Invalid number of columns in TM Code Wise Auction file";
                        }
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        reader.Close();
                        ldtbl2?.Rows?.Clear();
                        ldtbl2?.Dispose();
                        ldtbl_exchangeparameters?.Rows?.Clear();
                        ldtbl_exchangeparameters?.Dispose();
                        ldtbl3?.Rows?.Clear();
                        ldtbl3?.Dispose();
                        ldtbl_entity?.Rows?.Clear();
                        ldtbl_entity?.Dispose();
                        ldtbl1?.Rows?.Clear();
                        ldtbl1?.Dispose();
                        reader?.Dispose();
                        sw?.Dispose();
                        return null;
                    }
                    else
                    {
                        if (tnCommonfileformat == 0)
                        {
                            // In the 34-column layout only lines whose fields[22] is "OLW" are
                            // kept. The fields are copied in order into the columns of the same
                            // names.
                            if (Convert.ToString(fields[22]).Trim() == "OLW")
                            {
                                DataRow ldr;
                                ldr = ldtbl2.NewRow();
                                ldr["trd_date"] = fields[0];
                                ldr["trd_no"] = fields[1];
                                ldr["trd_time"] = fields[2];
                                ldr["security_code"] = fields[3];
                                ldr["series"] = fields[4];
                                ldr["participant"] = fields[5];
                                ldr["tmcode"] = fields[6];
                                ldr["client"] = fields[7];
                                ldr["no_of_sec"] = fields[8];
                                // fields[8] feeds both no_of_sec, which is written to the output,
                                // and quantity, which is used up while trades are split across
                                // holdings.
                                ldr["quantity"] = fields[8];
                                ldr["disc_of_qty"] = fields[9];
                                ldr["price"] = fields[10];
                                ldr["valuearising"] = fields[11];
                                ldr["open_close"] = fields[12];
                                ldr["ctcl_id"] = fields[13];
                                ldr["stp_flg"] = fields[14];
                                ldr["scsm_secid"] = fields[15];
                                ldr["brcode"] = fields[16];
                                ldr["order_no"] = fields[17];
                                ldr["custodianid"] = fields[18];
                                ldr["isin"] = fields[19];
                                ldr["symboltype"] = fields[20];
                                ldr["trade_type"] = fields[21];
                                ldr["order_status"] = fields[22];
                                ldr["order_type"] = fields[23];
                                ldr["invflag"] = fields[24];
                                ldr["settleflag"] = fields[25];
                                ldr["entityname"] = fields[26];
                                ldr["deliveryval"] = fields[27];
                                ldr["synchronizingential"] = fields[28];
                                ldr["bid_extime"] = fields[29];
                                ldr["ord_modtime"] = fields[30];
                                ldr["strike_time"] = fields[31];
                                ldr["ltp"] = fields[32];
                                ldr["bankclient"] = fields[33];
                                ldr["stt"] = "";
                                // stt stays blank in this layout, so the last value on each output
                                // line for these trades is empty.
                                ldtbl2.Rows.Add(ldr);
                            }
                        }
                        else
                        {
                            // In the 46-column layout only lines whose fields[22] is "ALL" are
                            // kept. Their fields are rearranged into the 34-column shape with
                            // order_status fixed to "OLW", so rows from both layouts look alike
                            // from here on.
                            if (Convert.ToString(fields[22]).Trim() == "ALL")
                            {
                                DataRow ldr;
                                ldr = ldtbl2.NewRow();
                                ldr["trd_date"] = fields[28];
                                // fields[0] must be in yyyy-MM-dd form, and its yyMMdd form
                                // becomes trd_no. Any other form throws FormatException and the
                                // catch block ends the run.
                                DateTime ldtdate = DateTime.ParseExact(fields[0].ToString(), "yyyy-MM-dd", new System.Globalization.CultureInfo("en-US"));
                                ldr["trd_no"] = ldtdate.ToString("yyMMdd");
                                string lcordertime = Convert.ToString(fields[30]);
                                DateTime ldt30 = DateTime.MinValue;
                                // TryParse leaves DateTime.MinValue on failure, so an unreadable
                                // time gives "000000".
                                DateTime.TryParse(lcordertime, out ldt30);
                                var ltimeofday = ldt30.TimeOfDay;
                                var ltime = ltimeofday.ToString();
                                // TimeOfDay text starts with hh:mm:ss, and the three substrings
                                // keep only the digits, so 09:15:30 becomes "091530".
                                ldr["trd_time"] = ltime.Substring(0, 2) + ltime.Substring(3, 2) + ltime.Substring(6, 2);
                                ldr["security_code"] = fields[10];
                                ldr["series"] = fields[11];
                                ldr["participant"] = "";
                                ldr["tmcode"] = "";
                                // fields[24] chooses the target columns. "CPRO" puts fields[6],
                                // fields[32] and fields[18] into client, ctcl_id and isin. "C"
                                // puts the same fields into disc_of_qty, stp_flg and symboltype.
                                // Any other value leaves all six columns blank.
                                ldr["client"] = Convert.ToString(fields[24]) == "CPRO" ? fields[6] : "";
                                ldr["no_of_sec"] = "";
                                ldr["disc_of_qty"] = Convert.ToString(fields[24]) == "C" ? fields[6] : "";
                                ldr["price"] = "";
                                ldr["valuearising"] = fields[27];
                                ldr["open_close"] = fields[25];
                                ldr["ctcl_id"] = Convert.ToString(fields[24]) == "CPRO" ? fields[32] : "";
                                ldr["stp_flg"] = Convert.ToString(fields[24]) == "C" ? fields[32] : "";
                                ldr["scsm_secid"] = "";
                                ldr["brcode"] = "";
                                ldr["order_no"] = "";
                                ldr["custodianid"] = "";
                                ldr["isin"] = Convert.ToString(fields[24]) == "CPRO" ? fields[18] : "";
                                ldr["symboltype"] = Convert.ToString(fields[24]) == "C" ? fields[18] : "";
                                ldr["trade_type"] = fields[9];
                                ldr["order_status"] = "OLW";
                                ldr["order_type"] = "";
                                ldr["invflag"] = "";
                                ldr["settleflag"] = "";
                                // The 46-column layout has no values for these columns, so fixed
                                // zeros and blanks are stored.
                                ldr["entityname"] = 0;
                                ldr["deliveryval"] = 0;
                                ldr["synchronizingential"] = 0;
                                ldr["bid_extime"] = 0;
                                ldr["ord_modtime"] = "";
                                ldr["strike_time"] = "";
                                ldr["ltp"] = "";
                                ldr["bankclient"] = "";
                                string lcstriketime = Convert.ToString(fields[32]);
                                DateTime ldt = DateTime.MinValue;
                                DateTime.TryParse(lcstriketime, out ldt);
                                var ltimeofday1 = ldt.TimeOfDay;
                                var ltime1 = ltimeofday1.ToString();
                                // stt receives the time of day from fields[32] in the same hhmmss
                                // form as trd_time, or "000000" when the value does not parse.
                                ldr["stt"] = ltime1.Substring(0, 2) + ltime1.Substring(3, 2) + ltime1.Substring(6, 2);
                                ldtbl2.Rows.Add(ldr);
                            }

                        }

                    }
                }

                if (reader != null)
                {
                    // The auction reader is closed here because the same variable is reused for
                    // the second input file.
                    reader.Close();
                }

                // eol_fobgfile
                if (File.Exists(tcFobgfile))
                {
                    //fill the dtatable
                    cSqlstring = string.Empty;
                    cSqlstring = " Select     ";
                    cSqlstring = cSqlstring + " ats.ALTERNATE_SCRIP_CODE, ate.client_type, ate.cm_demat_code, ate.cm_pos_code, ats.SETTLEMENT_SERIES, ats.BOOK_CODE,    ";
                    cSqlstring = cSqlstring + " ats.EXCHANGE_CODE, ate.PARTY_POS_NO_ACCOUNT_2, ate.PARTY_POS_NO_ACCOUNT_3, ate.PARTY_POS_NO_ACCOUNT_4, ate.TRADING_MEMBER_CD,      ";
                    cSqlstring = cSqlstring + " ate.cm_pos_code_name, ats.ALT_CORR_FLAG, ate.INSTRUMENT_TYPE, ate.INDIAN_STD_SECU_IDENTIFIER, ate.COMPANY_NAME,    ";
                    cSqlstring = cSqlstring + " ate.CERTIFICATE_NUMBER, ate.DISTINCTIVE_NOS_FROM, ate.DISTINCTIVE_NOS_TO, ate.SAUDA_NUMBER, ate.SAUDA_DATE,    ";
                    cSqlstring = cSqlstring + " ate.SECURITY_NAME, ate.SECURITY_CODE, ate.QUANTITY, ate.CM_DEP_ID, ate.CM_CLIENT_DP_ID,      ";
                    cSqlstring = cSqlstring + " ate.CM_CLIENT_DP_NAME, ate.REASON_CODE, ate.REASON_GIVEN, ate.INVESTOR_TYPE, ate.ALT_FULL_NAME,    ";
                    cSqlstring = cSqlstring + "                 sysdate";
                    cSqlstring = cSqlstring + " FROM axsmain.tbl_axsm_exchange_trade_upload_file ats, axsmain.tbl_axsm_exchange_trade_upload ate    ";
                    cSqlstring = cSqlstring + "             WHERE ate.EXCHANGE_TRADE_UPLOAD_ID = ats.EXCHANGE_TRADE_UPLOAD_ID";
                    loLdcommon.moDataadapter = new OracleDataAdapter(cSqlstring, loLdcommon.gcConn);
                    loLdcommon.moDataadapter.Fill(ldtbl3);

                    // This file gets no column count check. A line shorter than the indexes read
                    // below throws IndexOutOfRangeException, and the catch block ends the run.
                    reader = File.OpenText(tcFobgfile);
                    hd = reader.ReadLine(); //this is the header
                    while (reader.Peek() != -1)  // ie EndOfFile
                    {
                        var fields = reader.ReadLine().Split(',');
                        if (tnCommonfileformat == 0)
                        {
                            // Only lines whose fields[17] parses as a number and whose fields[7]
                            // is "BRS" or "BRO" are used.
                            if (double.TryParse(fields[17], out double result))
                            {
                                if (fields[7] == "BRS" || fields[7] == "BRO")
                                {
                                    if (double.TryParse(fields[17], out double result3))
                                    {
                                        if (double.TryParse(fields[15], out double result1))
                                        {
                                            // A zero divisor skips the line, so the division below
                                            // never runs on zero.
                                            if (Convert.ToDouble(fields[15]) != 0)
                                            {
                                                // The per-unit value is fields[17] divided by
                                                // fields[15], rounded to two places; for example
                                                // 10000 / 40 gives 250.00.
                                                var result2 = Convert.ToDouble(fields[17]) / Convert.ToDouble(fields[15]);
                                                result2 = Math.Round(result2, 2);

                                                // Every trade row with the same security code as
                                                // fields[6] receives that value as valuearising. A
                                                // later line for the same code overwrites an earlier
                                                // one, and a code with no trade rows changes
                                                // nothing.
                                                var rowsToChange = ldtbl2.Select("security_code ='" + Convert.ToString(fields[6]) + "'");
                                                if (rowsToChange.Length != 0)
                                                {
                                                    for (int i = 0; i <= rowsToChange.Length - 1; i++)
                                                    {
                                                        ldbauction = result2;
                                                        rowsToChange[i]["valuearising"] = Convert.ToDecimal(result2);
                                                    }
                                                }

                                            }
                                        }
                                    }

                                }
                            }
                        }
                        else
                        {
                            // The 46-column layout does the same with fields[25] divided by
                            // fields[23]. fields[6] is still the security code and fields[7] still
                            // the series test.
                            if (double.TryParse(fields[25], out double result))
                            {
                                if (fields[7] == "BRS" || fields[7] == "BRO")
                                {
                                    if (double.TryParse(fields[25], out double result3))
                                    {
                                        if (double.TryParse(fields[23], out double result1))
                                        {
                                            if (Convert.ToDouble(fields[23]) != 0)
                                            {
                                                var result2 = Convert.ToDouble(fields[25]) / Convert.ToDouble(fields[23]);
                                                result2 = Math.Round(result2, 2);

                                                var rowsToChange = ldtbl2.Select("security_code ='" + Convert.ToString(fields[6]) + "'");
                                                if (rowsToChange.Length != 0)
                                                {
                                                    for (int i = 0; i <= rowsToChange.Length - 1; i++)
                                                    {
                                                        ldbauction = result2;
                                                        rowsToChange[i]["valuearising"] = Convert.ToDecimal(result2);
                                                    }
                                                }

                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                    // The reader is closed here, and disposed and cleared just below, so the
                    // report file block opens its own reader.
                    if (reader != null)
                    {
                        reader.Close();
                    }
                }


                // Clearing the variable lets the final cleanup tell whether the report block
                // opened a new reader.
                reader?.Dispose();
                reader = null;
                //fill the report file
                cSqlstring = string.Empty;
                // Uses the same no-row query pattern as the trade table. The numeric report
                // columns are defined from 0, while security_code, series, ISIN and
                // auc_all_remaining come from empty strings.
                cSqlstring = " Select '' as security_code ";
                cSqlstring = cSqlstring + " 	, '' as series ";
                cSqlstring = cSqlstring + " 	, '' as ISIN ";
                cSqlstring = cSqlstring + " 	, 0 as pay_in_rate ";
                cSqlstring = cSqlstring + " 	, 0 as auction_price ";
                cSqlstring = cSqlstring + " 	, 0 as auc_all_outstanding_eligible ";
                cSqlstring = cSqlstring + " 	, 0 as auc_all_outstanding_acf ";
                cSqlstring = cSqlstring + " 	, 0 as auc_all_total_qty ";
                cSqlstring = cSqlstring + " 	, 0 as auc_all_shortage_qty ";
                cSqlstring = cSqlstring + " 	, 0 as auction_auto_close ";
                cSqlstring = cSqlstring + " 	, '' as auc_all_remaining ";
                cSqlstring = cSqlstring + " 	  from dual ";
                cSqlstring = cSqlstring + " 	  where 1 = 2 ";
                loLdcommon.moDataadapter = new OracleDataAdapter(cSqlstring, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(ldtbl);

                if (File.Exists(tcReportfile))
                {
                    // This reader stays open until the cleanup that follows writing the output
                    // file.
                    reader = File.OpenText(tcReportfile);
                    hd = reader.ReadLine(); //this is the header
                    while (reader.Peek() != -1)  // ie EndOfFile
                    {
                        var fields = reader.ReadLine().Split(',');
                        // Only lines with at least five fields, a numeric fields[4] and a
                        // fields[1] of "BRS" or "BRO" become report rows. Because fields[4] is the
                        // auction price, the price is always set on any row that is added.
                        if (fields.Length > 4 && double.TryParse(fields[4], out double result))
                        {
                            if (fields[1] == "BRS" || fields[1] == "BRO")
                            {
                                DataRow ldr;
                                ldr = ldtbl.NewRow();
                                ldr["security_code"] = fields[0];
                                ldr["series"] = fields[1];
                                ldr["ISIN"] = fields[2];
                                // Each numeric field that fails to parse leaves its column null
                                // and sets auc_all_remaining to "0". fields[5] through fields[7]
                                // are read without a length check, so a line with fewer than eight
                                // fields throws and the catch block ends the run.
                                if ((double.TryParse(fields[3], out result)))
                                {
                                    ldr["pay_in_rate"] = fields[3];
                                }
                                else
                                {
                                    ldr["auc_all_remaining"] = "0";
                                }
                                if ((double.TryParse(fields[4], out result)))
                                {
                                    ldr["auction_price"] = fields[4];
                                }
                                else
                                {
                                    ldr["auc_all_remaining"] = "0";
                                }

                                if ((double.TryParse(fields[5], out result)))
                                {
                                    ldr["auc_all_outstanding_eligible"] = fields[5];
                                }
                                else
                                {
                                    ldr["auc_all_remaining"] = "0";
                                }
                                if ((double.TryParse(fields[6], out result)))
                                {
                                    ldr["auc_all_outstanding_acf"] = fields[6];
                                }
                                else
                                {
                                    ldr["auc_all_remaining"] = "0";
                                }
                                if ((double.TryParse(fields[7], out result)))
                                {
                                    ldr["auc_all_total_qty"] = fields[7];
                                }
                                else
                                {
                                    ldr["auc_all_remaining"] = "0";
                                }
                                // A nine-field line supplies the shortage quantity from fields[8],
                                // and an eight-field line sets it to 0. Since shorter lines
                                // already fail above, the final branch only takes lines of ten or
                                // more fields.
                                if (fields.Length == 9)
                                {
                                    if ((double.TryParse(fields[8], out result)))
                                    {
                                        ldr["auc_all_shortage_qty"] = fields[8];
                                    }
                                    else
                                    {
                                        ldr["auc_all_remaining"] = "0";
                                    }
                                    // auction_price is non-null here because it was set from
                                    // fields[4], which was already known to parse.
                                    if (Convert.ToDouble(ldr["auction_price"]) != 0 && !ldr.IsNull("auc_all_outstanding_eligible") && !ldr.IsNull("auc_all_outstanding_acf"))
                                    {

                                        // The auto close value is the larger of eligible and acf
                                        // outstanding, divided by the auction price and rounded to
                                        // 2 places. For example, eligible 5000, acf 4000 and price
                                        // 250 give 20.00. A zero price, or a blank eligible or acf
                                        // value, yields 0, so the division never runs on zero.
                                        if (Convert.ToDouble(ldr["auc_all_outstanding_eligible"]) > Convert.ToDouble(ldr["auc_all_outstanding_acf"]))
                                        {
                                            ldr["auction_auto_close"] = Math.Round(Convert.ToDouble(ldr["auc_all_outstanding_eligible"]) / Convert.ToDouble(ldr["auction_price"]), 2);
                                        }
                                        else
                                        {
                                            ldr["auction_auto_close"] = Math.Round((Convert.ToDouble(ldr["auc_all_outstanding_acf"]) / Convert.ToDouble(ldr["auction_price"])), 2);
                                        }
                                    }
                                    else
                                    {
                                        ldr["auction_auto_close"] = 0;
                                    }
                                }
                                else if (fields.Length == 8)
                                {
                                    ldr["auc_all_shortage_qty"] = 0;


                                    // Applies the same auto-close rule as the nine-field case,
                                    // with the shortage fixed at 0.
                                    if (Convert.ToDouble(ldr["auction_price"]) != 0 && !ldr.IsNull("auc_all_outstanding_eligible") && !ldr.IsNull("auc_all_outstanding_acf"))
                                    {

                                        if (Convert.ToDouble(ldr["auc_all_outstanding_eligible"]) > Convert.ToDouble(ldr["auc_all_outstanding_acf"]))
                                        {
                                            ldr["auction_auto_close"] = Math.Round((Convert.ToDouble(ldr["auc_all_outstanding_eligible"]) / Convert.ToDouble(ldr["auction_price"])), 2);
                                        }
                                        else
                                        {
                                            ldr["auction_auto_close"] = Math.Round((Convert.ToDouble(ldr["auc_all_outstanding_acf"]) / Convert.ToDouble(ldr["auction_price"])), 2);
                                        }
                                    }
                                    else
                                    {
                                        ldr["auction_auto_close"] = 0;
                                    }
                                }
                                else
                                {
                                    // Lines with an unexpected field count keep their parsed
                                    // values, but get an auto-close of 0, a shortage of 0 and
                                    // auc_all_remaining "N".
                                    ldr["auction_auto_close"] = 0;
                                    ldr["auc_all_shortage_qty"] = 0;
                                    ldr["auc_all_remaining"] = "N";
                                }
                                // One report row is kept per qualifying line. Later lookups by
                                // security code read only the first matching row.
                                ldtbl.Rows.Add(ldr);
                            }
                        }
                    }
                }




                // Each trade row's valuearising is raised by STT and penalty percentages of its
                // current value. For example, valuearising 200 with tnSttcharges 0.1 and
                // tnPenaltyamount 20 adds 0.2 + 40 = 40.2.
                int intbp = 0;
                while (intbp <= ldtbl2.Rows.Count - 1)
                {
                    double dblround = 0;
                    if (tnSttcharges != 0)
                    {
                        // valuearising must hold numeric text by now. An empty or non-numeric
                        // value throws and the catch block ends the run.
                        dblround = (Convert.ToDouble(ldtbl2.Rows[intbp]["valuearising"]) * tnSttcharges) / 100;
                    }
                    if (tnPenaltyamount != 0)
                    {
                        dblround = dblround + (Convert.ToDouble(ldtbl2.Rows[intbp]["valuearising"]) * tnPenaltyamount) / 100;
                    }
                    // Only trades whose trimmed client equals the client in the first exchange
                    // parameter row are compared with the report table.
                    if (Convert.ToString(ldtbl2.Rows[intbp]["client"]).Trim() == Convert.ToString(ldtbl_exchangeparameters.Rows[0]["client"]).Trim())
                    {
                        var rowsToChange = ldtbl.Select("security_code ='" + Convert.ToString(ldtbl2.Rows[intbp]["security_code"]) + "'");
                        if (rowsToChange.Length != 0) {
                                // If the security's first report row has a larger
                                // auction_auto_close, that value replaces valuearising before the
                                // charges are added.
                                if (Convert.ToDouble(rowsToChange[0]["auction_auto_close"]) > Convert.ToDouble(ldtbl2.Rows[intbp]["valuearising"]))
                            {
                                 ldtbl2.Rows[intbp]["valuearising"] = rowsToChange[0]["auction_auto_close"];
                            }
                         }
                    }
                    // The charges were computed from the value before any replacement. In the
                    // example above, a replacement to 300 ends as 300 + 40.2 = 340.2.
                    ldtbl2.Rows[intbp]["valuearising"] = Convert.ToDouble(ldtbl2.Rows[intbp]["valuearising"]) + dblround;
                    intbp = intbp + 1;
                }

                // The name joins the directory, a fixed prefix, the trimmed exchange code, book
                // type code and user id, and a timestamp to the second.
                string lcfilename = FilePathToCreate + @"\" + "BSDADEMATCOMPETE_" + tcExchangecode.Trim() + "_" + tcBooktypecode.Trim() + "_" +
                   loLdcommon.gcUserid.Trim() + "_" + DateTime.Now.ToString("ddMMyyHHmmss") + ".txt";

                // StreamWriter(path) creates the file or overwrites an existing one, and writes
                // UTF-8 text.
                sw = new StreamWriter(lcfilename);
                // The header has 36 names, and every data line ends with a trailing comma.
                sw.WriteLine("trd_date,trd_no,trd_time,symbol,series,participant,tmcode,client,no_of_sec,disc_of_qty,price,seller_buyer,open_close,ctcl_id,stp_flg,scsm_secid,brcode,order_no,custodianid,isin,symboltype,trade_type,order_status,order_type,invflag,settleflag,entityname,deliveryval,synchronizingential,bid_extime,ord_modtime,strike_time,ltp,bankclient,valuearising,stt");

                String lcstring;
                lcstring = String.Empty;
                // Every trade row produces at least one line. Matching holdings are those with the
                // same security code and a quantity above zero.
                for (int i = 0; i <= ldtbl2.Rows.Count - 1; i++)
                {
                    DataRow[] rows = null;


                    // The quantities in ldtbl_entity are changed in place below. A later trade for
                    // the same security therefore sees only what earlier trades left, and fully
                    // used holdings drop out of this filter.
                    rows = ldtbl_entity.Select("security_code ='" + Convert.ToString(ldtbl2.Rows[i]["security_code"]) + "' and quantity > 0");

                    if (rows.Length != 0)
                    {
                        for (int J = 0; J <= rows.Length - 1; J++)
                        {
                            // When the holding is smaller than the trade's remaining quantity, a
                            // line is written for the holding, the holding drops to zero, and the
                            // trade quantity shrinks by it. Otherwise a final line carries the
                            // rest of the trade and the loop stops. For a trade of 100 with
                            // holdings of 30 and 90, the lines cover 30 and then 70, leaving the
                            // second holding at 20.
                            if (Convert.ToDouble(rows[J]["quantity"]) < Convert.ToDouble(ldtbl2.Rows[i]["quantity"]))
                            {

                                // trd_date is cut to its first nine characters and tagged with the
                                // holding's position, so "123456789012" on the first holding
                                // becomes "123456789_1". The twelfth field, headed seller_buyer,
                                // carries the trade's valuearising. The thirteenth holds the
                                // holding's client_code, the twentieth the holding's participant
                                // (prefixed with "$" when tnAddDollar is 1), and the thirty-fifth
                                // the holding's valuearising.
                                lcstring = Convert.ToString(ldtbl2.Rows[i]["trd_date"]).Trim().PadRight(16, ' ').Substring(0, 9).Trim() + "_" + (J + 1).ToString() + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["trd_no"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["trd_time"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["security_code"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["series"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["participant"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["tmcode"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["client"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["no_of_sec"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["disc_of_qty"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["price"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["valuearising"]) + "," +
                                        Convert.ToString(rows[J]["client_code"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["ctcl_id"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["stp_flg"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["scsm_secid"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["brcode"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["order_no"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["custodianid"]) + "," +
                                        (tnAddDollar == 1 ? "$" : "") + Convert.ToString(rows[J]["participant"]).Trim() + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["symboltype"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["trade_type"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["order_status"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["order_type"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["invflag"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["settleflag"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["entityname"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["deliveryval"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["synchronizingential"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["bid_extime"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["ord_modtime"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["strike_time"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["ltp"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["bankclient"]) + "," +
                                        Convert.ToString(rows[J]["valuearising"]) + "," +
                                        Convert.ToString(ldtbl2.Rows[i]["stt"]) + ",";
                                sw.WriteLine(lcstring);
                                // The trade's remaining quantity is reduced before the next
                                // holding is tried, so the next comparison uses what is still
                                // unassigned.
                                ldtbl2.Rows[i]["quantity"] = Convert.ToDouble(ldtbl2.Rows[i]["quantity"]) - Convert.ToDouble(rows[J]["quantity"]);
                                rows[J]["quantity"] = 0;
                            } else
                            {
                                // This line differs from the one above only in the thirteenth
                                // field, which holds the trade's remaining quantity instead of the
                                // holding's client_code.
                                lcstring = Convert.ToString(ldtbl2.Rows[i]["trd_date"]).Trim().PadRight(16, ' ').Substring(0, 9).Trim() + "_" + (J + 1).ToString() + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["trd_no"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["trd_time"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["security_code"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["series"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["participant"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["tmcode"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["client"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["no_of_sec"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["disc_of_qty"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["price"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["valuearising"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["quantity"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["ctcl_id"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["stp_flg"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["scsm_secid"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["brcode"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["order_no"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["custodianid"]) + "," +
                                      (tnAddDollar == 1 ? "$" : "") + Convert.ToString(rows[J]["participant"]).Trim() + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["symboltype"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["trade_type"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["order_status"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["order_type"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["invflag"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["settleflag"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["entityname"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["deliveryval"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["synchronizingential"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["bid_extime"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["ord_modtime"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["strike_time"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["ltp"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["bankclient"]) + "," +
                                      Convert.ToString(rows[J]["valuearising"]) + "," +
                                      Convert.ToString(ldtbl2.Rows[i]["stt"]) + ",";
                                sw.WriteLine(lcstring);
                                // Subtracting the remaining trade quantity leaves the rest of the
                                // holding for later trades with the same security code.
                                rows[J]["quantity"] = Convert.ToDouble(rows[J]["quantity"]) - Convert.ToDouble(ldtbl2.Rows[i]["quantity"]);
                                break;
                            }
                        }
                    }
                    else
                    {
                        // With no matching holding the trade is written once. trd_date is cut to
                        // nine characters without a suffix, the thirteenth field holds the trade
                        // quantity, the twentieth the trade's own isin (with the optional "$"),
                        // and the thirty-fifth a fixed "0".
                        lcstring = Convert.ToString(ldtbl2.Rows[i]["trd_date"]).Trim().PadRight(16, ' ').Substring(0, 9).Trim() + "," +
                                Convert.ToString(ldtbl2.Rows[i]["trd_no"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["trd_time"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["security_code"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["series"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["participant"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["tmcode"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["client"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["no_of_sec"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["disc_of_qty"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["price"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["valuearising"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["quantity"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["ctcl_id"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["stp_flg"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["scsm_secid"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["brcode"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["order_no"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["custodianid"]) + "," +
                                (tnAddDollar == 1 ? "$" : "") + Convert.ToString(ldtbl2.Rows[i]["isin"]).Trim() + "," +
                                Convert.ToString(ldtbl2.Rows[i]["symboltype"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["trade_type"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["order_status"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["order_type"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["invflag"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["settleflag"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["entityname"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["deliveryval"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["synchronizingential"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["bid_extime"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["ord_modtime"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["strike_time"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["ltp"]) + "," +
                                Convert.ToString(ldtbl2.Rows[i]["bankclient"]) + "," +
                                "0" + "," +
                                Convert.ToString(ldtbl2.Rows[i]["stt"]) + ",";
                        sw.WriteLine(lcstring);
                    }
                }

                // The path is reported only after every line is written; failure paths leave
                // tcFileName empty.
                tcFileName = lcfilename;
                if (sw != null)
                    { 
                    // Closing the writer flushes the buffered lines to disk before the file path
                    // reaches the caller.
                    sw.Close();
                }

                if (reader != null)
                {
                    // This closes the report file reader, if one was opened after the earlier
                    // reset.
                    reader.Close();
                }
                sw?.Dispose();
                sw = null;
                reader?.Dispose();
                reader = null;

                // The count is the number of trade rows, not the number of lines written, since
                // split trades produce several lines; for 12 trade rows the message is "OK12".
                loLdcommon.gcErrormessage = "OK" + ldtbl2.Rows.Count.ToString();

                // The connection is closed here, and the finally block then disposes it and sets
                // it to null.
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                cSqlstring = null;
                // ldtbl2 is handed to the caller through tblTrdoutput, so it is not disposed,
                // unlike the lookup tables below.
                tblTrdoutput = ldtbl2;

                ldtbl_exchangeparameters?.Rows?.Clear();
                ldtbl_exchangeparameters?.Dispose();
                ldtbl3?.Rows?.Clear();
                ldtbl3?.Dispose();
                ldtbl_entity?.Rows?.Clear();
                ldtbl_entity?.Dispose();
                ldtbl1?.Rows?.Clear();
                ldtbl1?.Dispose();
                // The returned report table is empty when no report file was given or no line
                // qualified.
                return ldtbl;
            }
            catch (Exception exc)
            {
                Int32 intTracemark = 0;
                // The line number is taken from the first ":line" of the stack trace. When line
                // information is absent, the trace mark stays 0.
                if (Regex.IsMatch(exc.StackTrace, @":line\s\d+$") == true)
                {
                    if (Regex.Match(exc.StackTrace, @":line\s\d+$").Index > 0)
                    {
                        intTracemark = Convert.ToInt32(Regex.Match(exc.StackTrace.Substring(exc.StackTrace.IndexOf(@":line", 0) + 6), "^[0-9]+").Value);
                    }
                }
                // The stored message is "Error:" plus the exception message, a line break, and
                // "--Ref" with the method name and "trace" followed by the mark, for example
                // "trace42".
                loLdcommon.gcErrormessage = "Error:" + exc.Message + Environment.NewLine + @"--Ref " + MethodBase.GetCurrentMethod().Name + @" trace" + intTracemark.ToString();
                // The log also receives the last SQL text built and the last per-unit value from
                // the second input file, joined by "-->", which helps place the step that failed.
                loLdcommon.WriteToErrorLog(System.Reflection.MethodBase.GetCurrentMethod().Name, exc.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, cSqlstring + "-->" + ldbauction.ToString());

                if (sw != null)
                {
                    // Both streams are closed here because an exception can leave either one open
                    // mid-file.
                    sw.Close();
                }

                if (reader != null)
                {
                    reader.Close();
                }
                sw?.Dispose();
                sw = null;
                reader?.Dispose();
                reader = null;

                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    // The finally block still disposes the connection after this close.
                    loLdcommon.gcConn.Close();
                }
                // tblTrdoutput is reset so the caller receives no trade table after an error.
                tblTrdoutput = null;
                return null;
            }
            finally
            {
                // This runs after every return inside the try, whether it succeeds or fails. The
                // shared adapter and connection are disposed and set to null, so loLdcommon needs
                // a new connection before it can be used again.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }
        }
    }
}
