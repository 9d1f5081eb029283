/*
 * Converts a BSE odd-lot text file into a table of client holdings. The method first validates its
 * inputs and the session. It then filters and splits each input line into a pipe-delimited
 * intermediate file plus a status file, and merges that intermediate file into rows loaded from
 * the ppersonalfundobl table. State is shared through loLdcommon: gcErrormessage carries every
 * error or success text, and gcConn must be open on entry and is disposed and set to null by the
 * finally block on every path inside the try. Failures return null, and a caller must supply a
 * fresh connection before the next call.
 */
using System;
using System.IO;
using System.Data;
using Oracle.ManagedDataAccess.Client;
using BLL;
using System.Reflection;
using System.Diagnostics;
using System.Data.OleDb;
using System.Text.RegularExpressions;


namespace DematInsertion
{
    public partial class DematInsert : BllDisposable
    {
       
        /// <summary>
        /// Returns the merged client table, or null on any failure with the reason left in
        /// loLdcommon.gcErrormessage. The settlement number also filters the input, because
        /// accepted ISIN tokens must end in three digits taken from it.
        /// </summary>
        public DataTable OddLotconversion(int tnDatasessionid, string tcExchangecode, string tcBooktypecode, int tnSettlement, Ldcommon.ldclasslibrary loLdcommon,string tcOddlotfile, DateTime tdStartdate, DateTime tdEnddate,string tcFilepath, string tcBackend,string tcBooktype,string tcCdslbook, LdAddon.ldclasslibrary loLdAddon, Ldmasters.ldclasslibrary loLdmasters, string tcExchangeOperation)
        {

            // The check fails only when a 64-bit operating system runs this as a 32-bit process;
            // on a 32-bit operating system it passes. It sits outside the try, so the finally
            // block does not run and the connection is closed but not disposed.
            if (Environment.Is64BitOperatingSystem && Environment.Is64BitProcess == false)
            {
                loLdcommon.gcErrormessage = "1362 : 32-bit processes are not supported. 64-bit process required.";
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return null;
            }


            // Also outside the try: a closed connection returns at once with gcConn untouched.
            // From here on, every return passes through the finally block that disposes the
            // connection.
            if (loLdcommon.gcConn.State != ConnectionState.Open)
            {
                loLdcommon.gcErrormessage = "0122 : Database connection is not open.";
                return null;

            }
            StreamWriter ioStreamWritesuccess = null;
            StreamWriter ioStreamWritefailed = null;
            StreamReader ioStreamReader = null;
            string lcSqlstring = string.Empty;
            int lnSegmentcode;
            DataTable loDt;
            string lcOddlotoutfile ;
          
            string lcCCDOddlotoutfile;
            DataTable loCompany;
            DataTable loDtClients;
          
            int lnClientcode;

            // Each early return below repeats the same cleanup. The reader and writers are still
            // null during validation, so until the output files are opened only the connection
            // close has any effect.
            try
            {
               
                if (string.IsNullOrEmpty(tcOddlotfile) == true)
                {
                    loLdcommon.gcErrormessage = "18261 Please Select Input File.";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    if (ioStreamReader != null)
                    {
                       ioStreamReader.Dispose();
                    }
                    if (ioStreamWritesuccess != null)
                    {
                        ioStreamWritesuccess.Dispose();
                    }
                    if (ioStreamWritefailed != null)
                    {
                        ioStreamWritefailed.Dispose();
                    }

                    return null;
                }

                if (File.Exists(tcOddlotfile) == false)
                {
                    loLdcommon.gcErrormessage = "18364 File " + tcOddlotfile + " Doesn't exists.";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    if (ioStreamReader != null)
                    {
                        ioStreamReader.Dispose();
                    }
                    if (ioStreamWritesuccess != null)
                    {
                        ioStreamWritesuccess.Dispose();
                    }
                    if (ioStreamWritefailed != null)
                    {
                        ioStreamWritefailed.Dispose();
                    }
                    return null;
                }

                // Equal dates are allowed; only an end date strictly before the start date is
                // rejected.
                if (tdEnddate < tdStartdate)
                {
                    loLdcommon.gcErrormessage = "11173 Start Date Cannot be greater than End Date.";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    if (ioStreamReader != null)
                    {
                        ioStreamReader.Dispose();
                    }
                    if (ioStreamWritesuccess != null)
                    {
                        ioStreamWritesuccess.Dispose();
                    }
                    if (ioStreamWritefailed != null)
                    {
                        ioStreamWritefailed.Dispose();
                    }
                    return null;
                }

                // The comparison is exact and case-sensitive after trimming, so "bse" is rejected.
                // A null tcExchangeOperation throws here and ends in the 0901 handler.
                if (tcExchangeOperation.Trim() != "BSE")
                {
                    loLdcommon.gcErrormessage = "18397 This Functionality is not for this exchange.";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    if (ioStreamReader != null)
                    {
                        ioStreamReader.Dispose();
                    }
                    if (ioStreamWritesuccess != null)
                    {
                        ioStreamWritesuccess.Dispose();
                    }
                    if (ioStreamWritefailed != null)
                    {
                        ioStreamWritefailed.Dispose();
                    }
                    return null;
                }

                // Only booktype code N proceeds. The same code is reused below in the settlement
                // lookup, the company lookup and the output file names.
                if (tcBooktypecode.Trim() != "N")
                {
                    loLdcommon.gcErrormessage = "18483 This Functionality is for Normal Booktype Only.";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    if (ioStreamReader != null)
                    {
                        ioStreamReader.Dispose();
                    }
                    if (ioStreamWritesuccess != null)
                    {
                        ioStreamWritesuccess.Dispose();
                    }
                    if (ioStreamWritefailed != null)
                    {
                        ioStreamWritefailed.Dispose();
                    }
                    return null;
                }


                lnSegmentcode = 10;
              
                
                // find SettlmentNo for Start and Settlement End
                #region settlement date
                loDt = loLdAddon.getSettlementmaster(tnDatasessionid, lnSegmentcode, tcExchangecode, tcBooktypecode, tnSettlement, tdStartdate, loLdcommon);

                // The shared library signals success with a message starting with "OK". Any other
                // prefix means the call has already set its own error text, so none is set here. A
                // message shorter than two characters would throw.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    if (ioStreamReader != null)
                    {
                        ioStreamReader.Dispose();
                    }
                    if (ioStreamWritesuccess != null)
                    {
                        ioStreamWritesuccess.Dispose();
                    }
                    if (ioStreamWritefailed != null)
                    {
                        ioStreamWritefailed.Dispose();
                    }
                    if (loDt != null)
                    {
                        loDt.Rows.Clear();
                        loDt.Dispose();
                    }
                    loDt = null;
                    return null;
                }


                // Only the presence of a settlement row for the start date is checked. The row
                // contents are not read, and loDt is replaced by the end-date lookup below.
                if (loDt.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "11266 Start Date Does not exist in the Database.";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    if (ioStreamReader != null)
                    {
                        ioStreamReader.Dispose();
                    }
                    if (ioStreamWritesuccess != null)
                    {
                        ioStreamWritesuccess.Dispose();
                    }
                    if (ioStreamWritefailed != null)
                    {
                        ioStreamWritefailed.Dispose();
                    }
                    loDt.Rows.Clear();
                    loDt.Dispose();
                    loDt = null;
                    return null;
                }



                // Same lookup with the end date, so the method goes on only when the lookup
                // returns rows for both dates.
                loDt = loLdAddon.getSettlementmaster(tnDatasessionid, lnSegmentcode, tcExchangecode, tcBooktypecode, tnSettlement, tdEnddate, loLdcommon);

                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    if (ioStreamReader != null)
                    {
                        ioStreamReader.Dispose();
                    }
                    if (ioStreamWritesuccess != null)
                    {
                        ioStreamWritesuccess.Dispose();
                    }
                    if (ioStreamWritefailed != null)
                    {
                        ioStreamWritefailed.Dispose();
                    }
                    if (loDt != null)
                    {
                        loDt.Rows.Clear();
                        loDt.Dispose();
                    }
                    loDt = null;
                    return null;
                }


                if (loDt.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "11448 End Date Does not exist in the Database.";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    if (ioStreamReader != null)
                    {
                        ioStreamReader.Dispose();
                    }
                    if (ioStreamWritesuccess != null)
                    {
                        ioStreamWritesuccess.Dispose();
                    }
                    if (ioStreamWritefailed != null)
                    {
                        ioStreamWritefailed.Dispose();
                    }
                    loDt.Rows.Clear();
                    loDt.Dispose();
                    loDt = null;
                    return null;
                }
                #endregion settlement date


                lcSqlstring = string.Empty;

                // A blank folder falls back to the user's temp folder. A null tcFilepath throws
                // here and is reported through the 0901 handler.
                if (tcFilepath.Trim() == "")
                {
                    tcFilepath = System.IO.Path.GetTempPath();
                }
                else
                {
                    tcFilepath = tcFilepath.Trim();
                }

                if (Directory.Exists(tcFilepath) == false)
                {
                    // No message is set in this branch, so gcErrormessage keeps whatever
                    // Createdirectory left in it.
                    if (loLdcommon.Createdirectory(tcFilepath) == false)
                    {
                        if (ioStreamReader != null)
                        {
                            ioStreamReader.Dispose();
                        }
                        if (ioStreamWritesuccess != null)
                        {
                            ioStreamWritesuccess.Dispose();
                        }
                        if (ioStreamWritefailed != null)
                        {
                            ioStreamWritefailed.Dispose();
                        }
                        if (loDt != null)
                        {
                            loDt.Rows.Clear();
                            loDt.Dispose();
                        }
                        loDt = null;
                        return null;
                    }
                }


                  // Both output names follow
                  // BSEOddlot_<exchange>_<booktype>_<user>_<ddMMyyyyHHmmss>. The first holds
                  // accepted records in pipe form and is read back later; the second adds a
                  // _Status suffix and records every input line with its outcome. A backslash is
                  // always inserted, so a folder that already ends in a separator, as the temp
                  // path does, gets a doubled one.
                  lcOddlotoutfile = tcFilepath + "\\BSEOddlot_"+ tcExchangecode.Trim() + "_" + tcBooktypecode.Trim() + "_" + loLdcommon.gcUserid.Trim() + "_" + DateTime.Now.ToString("ddMMyyyyHHmmss") + ".txt";
                ioStreamWritesuccess = new StreamWriter(lcOddlotoutfile);
                  lcCCDOddlotoutfile = tcFilepath + "\\BSEOddlot_" + tcExchangecode.Trim() + "_" + tcBooktypecode.Trim() + "_" + loLdcommon.gcUserid.Trim() + "_" + DateTime.Now.ToString("ddMMyyyyHHmmss") + "_Status.txt";
                ioStreamWritefailed = new StreamWriter(lcCCDOddlotoutfile);

                string lcLine = string.Empty;
                ioStreamReader = File.OpenText(tcOddlotfile);


             // Peek returns -1 only at end of stream, so every line of the input file is visited,
             // blank ones included.
             while (ioStreamReader.Peek() != -1)
             {
                lcLine = ioStreamReader.ReadLine();
                int linelength = lcLine.Length;
                   
                // A line is a candidate when position 8 is C and position 10 is L, or when
                // position 8 is L, position 9 is C and the text contains EQUITY. Positions are
                // zero-based, so a line shorter than nine characters throws on the first
                // Substring. A line with C at 8 throws on the second if it is shorter than eleven.
                // Both cases end in the 0901 handler.
                if (((lcLine.Substring(8, 1) == "C") && (lcLine.Substring(10, 1) == "L")) || ((lcLine.Substring(8, 1) == "L") && (lcLine.Substring(9, 1) == "C") && (lcLine.IndexOf("EQUITY") >= 0)))
                {
                   // The first eight characters become the client id, field 0 of the intermediate
                   // record.
                   string lcCcdclientid=lcLine.Substring(0,8);
                   string lccdstockcode=string.Empty;
                   // Tokens are read from index 17 onward as runs of non-whitespace characters.
                   // Between runs the code advances a fixed number of characters rather than
                   // skipping all spaces, so most tokens must follow exactly one separator. Every
                   // loop stops at the end of the line, so a short line yields empty tokens
                   // instead of throwing.
                   int lnCount=17;

                   while (lnCount <= linelength-1 && string.IsNullOrWhiteSpace(lcLine.Substring(lnCount, 1)) == false )
                   {
                       lccdstockcode=lccdstockcode+lcLine.Substring(lnCount,1);
                       lnCount++;
                   }

                   // The token after the stock code is stepped over without being kept.
                   lnCount=lnCount+1;
                   while (lnCount <= linelength-1 && string.IsNullOrWhiteSpace(lcLine.Substring(lnCount, 1)) == false )
                      {
                        lnCount++;
                      }
                 
                   string lccdnetclosingbalance=string.Empty;
                   lnCount = lnCount+1;
                   while (lnCount <= linelength-1 && string.IsNullOrWhiteSpace(lcLine.Substring(lnCount, 1)) == false )
                     {
                       lccdnetclosingbalance=lccdnetclosingbalance+lcLine.Substring(lnCount,1);
                       lnCount++;
                     }
                  
                   // Three characters are skipped here instead of one. For example, if the
                   // previous token's last character is at index 40, the loop leaves lnCount at 41
                   // and reading resumes at 44.
                   lnCount=lnCount+3;
                   string lccdnetopenbalance=string.Empty;
                    while (lnCount <= linelength-1 && string.IsNullOrWhiteSpace(lcLine.Substring(lnCount, 1)) == false )
                    {
                    
                        lccdnetopenbalance=lccdnetopenbalance+lcLine.Substring(lnCount,1);
                        lnCount++;
                    }
                    lnCount=lnCount+1;

                   string lccdisin=string.Empty;
                    while (lnCount <= linelength-1 && string.IsNullOrWhiteSpace(lcLine.Substring(lnCount, 1)) == false )
                    {
                      lccdisin=lccdisin+lcLine.Substring(lnCount,1);
                      lnCount++;
                    }

                    // Unlike the earlier gaps, any number of whitespace characters before the type
                    // token is skipped.
                    int lnBlankcount=0;
                    while (lnCount <= linelength-1 && string.IsNullOrWhiteSpace(lcLine.Substring(lnCount, 1)) == true)
                    {
                        lnBlankcount++;
                        lnCount++;
                    }





                    // The type token decides between BSE and Pool in the accepted record.
                    string lccdtype=string.Empty;
                    while (lnCount <= linelength-1 && string.IsNullOrWhiteSpace(lcLine.Substring(lnCount, 1)) == false )
                    {
                      lccdtype=lccdtype+lcLine.Substring(lnCount,1);
                      lnCount++;
                    }
                

                 double ln_test;
                 // A record is accepted only when the stock code token parses as a number, the
                 // ISIN token has at least three characters, and its last three characters match
                 // the settlement. Anything else falls through to the detailed status line below.
                 if (double.TryParse(lccdstockcode, out ln_test) == true)
                 {

                     if (lccdisin.Length >= 3)
                     {


                         // The settlement number is zero-padded to seven characters and characters
                         // 4 to 6 are taken. For example, 1234 becomes 0001234 and gives 234,
                         // while 2425123 gives 123. Longer numbers are not truncated, so 12345678
                         // gives 567.
                         if (lccdisin.Substring(lccdisin.Length - 3, 3) == tnSettlement.ToString().PadLeft(7, '0').Substring(4, 3))
                         {
                             // The accepted record is written as client id, net closing balance
                             // token, stock code, BSE or Pool, then net open balance token, each
                             // followed by a pipe. The fourth field is BSE when the type token
                             // parses as a non-zero number, and Pool otherwise, including when it
                             // is empty or text. That field later becomes the InstrumentCode key.
                             ioStreamWritesuccess.WriteLine(lcCcdclientid + "|" + lccdnetclosingbalance + "|" + lccdstockcode + "|" + (double.TryParse(lccdtype, out ln_test) == true && Convert.ToDouble(lccdtype) != 0 ? "BSE" : "Pool") + "|" + lccdnetopenbalance + "|");
                             // Accepted lines are echoed to the status file with the UpdStatus
                             // marker, and continue skips the rejection line.
                             ioStreamWritefailed.WriteLine(lcLine+"|UpdStatus|");
                              continue;
                         }
                     }
                 }


                // Candidate lines that fail the checks are written with their parsed tokens
                // appended after text labels, so the status file shows what was extracted from
                // them.
                ioStreamWritefailed.WriteLine(lcLine + "|CCDClientID|" + lcCcdclientid + "|InstrumentCode|" + lccdnetclosingbalance + "|OpeningBalance|" + lccdstockcode + "|ClosingBalance|" + lccdnetopenbalance + "|ISIN|" + lccdisin);
                 }  
                      else
                       {
                        // Lines that are not candidates get the same UpdStatus marker as accepted
                        // lines. The status file therefore has one line per input line.
                        ioStreamWritefailed.WriteLine(lcLine + "|UpdStatus|");

                       }
            
            }


            // Closing the writers flushes their buffered lines, which must happen before the
            // intermediate file is reopened for reading below.
            if (ioStreamWritesuccess != null)
            {
                ioStreamWritesuccess.Close();
            }
            if (ioStreamWritefailed != null)
            {
                ioStreamWritefailed.Close();
            }
            if (ioStreamReader != null)
            {
                ioStreamReader.Close();
            }


            // The flags argument adds 1 and 16, giving 17.
            loCompany = loLdcommon.CompanyForExchange_Booktype(tcExchangecode, tcBooktypecode, 0, "shortname", 1, 1, "shortname", 1 + 16);
            // On a failed company lookup the cleanup runs again. The writers are already closed at
            // this point, so disposing them has no further effect.
            if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
            {
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                if (ioStreamReader != null)
                {
                    ioStreamReader.Close();
                }
                if (ioStreamReader != null)
                {
                    ioStreamReader.Dispose();
                }
                if (ioStreamWritesuccess != null)
                {
                    ioStreamWritesuccess.Dispose();
                }

                ioStreamWritefailed.Dispose();
                if (loCompany != null)
                {
                    loCompany.Rows.Clear();
                    loCompany.Dispose();
                }
                loCompany = null;
                if (loDt != null)
                {
                    loDt.Rows.Clear();
                    loDt.Dispose();
                }
                loDt = null;
                return null;
            }

            // Keying the company table on accountcode lets each merged record find its company
            // with Rows.Find. Assigning the key throws if the lookup result holds duplicate
            // account codes.
            loCompany.PrimaryKey = new DataColumn[] { loCompany.Columns["accountcode"] };


             lcSqlstring = string.Empty;
             // The query has no WHERE clause, so every row of ppersonalfundobl is loaded and
             // becomes the base the file's records are merged into and returned with.
             lcSqlstring = " Select CCDClientID,Instrumentcode as InstrumentCode,OB,BH,BS,SH,SS,tri,Interoprt,decR,RC,LP, ";
             lcSqlstring = lcSqlstring + " ptri,pInterop,pdesmat,psettlem,pTeffer,pRemat,PrecDeliv,CB, ";
             lcSqlstring = lcSqlstring + "tot_cash,realized_profi,intraday_margi,spread_profit_, ";
             lcSqlstring = lcSqlstring + "vesterday_acc_x,to_day_acc_x, transaction_x,cashspread_profit, ";
             lcSqlstring = lcSqlstring + "spotprice,OpeningSpAmt,BuyQty,BuyAmount,SaleQty,SaleAmount, ";
             lcSqlstring = lcSqlstring + "TransferInQty,InterOprtInAmt,DematRemat,SettlementObl,AdjQty, ";
             lcSqlstring = lcSqlstring + "CurrentDayTransfers,OpeningBalance,RecDelAmount,Tot_CashObl, ";
             lcSqlstring = lcSqlstring + "CashSpreadMTM,PenaltyAmount,BDPCloseoutAmount,BDPCloseoutQty,MarginPayable,GstAmount,Participantcode,Company,companycode ";
             lcSqlstring = lcSqlstring + " From ppersonalfundobl term_funds ";


                // The adapter is stored on loLdcommon so the finally block can dispose it. Fill
                // runs on the connection, which is still open here.
                loLdcommon.moDataadapter = new Oracle.ManagedDataAccess.Client.OracleDataAdapter(lcSqlstring, loLdcommon.gcConn);
                loDtClients = new DataTable();
                loLdcommon.moDataadapter.Fill(loDtClients);


                // Rows.Find below matches on this composite key of CCDClientID plus
                // InstrumentCode. Duplicate pairs already in the loaded rows would make this
                // assignment throw.
                loDtClients.PrimaryKey = new DataColumn[] { loDtClients.Columns["CCDClientID"], loDtClients.Columns["InstrumentCode"] };
                lnClientcode = 0;

                ioStreamReader = File.OpenText(lcOddlotoutfile);

               
                    while (ioStreamReader.Peek() != -1)
                    {

                        int clientcode = 0;
                        lcLine = ioStreamReader.ReadLine();
                        // Split yields six fields per accepted record, the last one empty because
                        // of the trailing pipe. Fields 0 to 4 are the client id, net closing
                        // balance token, stock code, BSE or Pool, and net open balance token.
                        string[] lcstring = lcLine.Split('|');



                        // The lookup uses field 1 as CCDClientID and field 3 as InstrumentCode, so
                        // records sharing those two values merge into one row.
                        DataRow dr = loDtClients.Rows.Find(new object[] { lcstring[1], lcstring[3] });
                        if (dr == null)
                        {

                            DataRow loDrnew = loDtClients.NewRow();

                            // Fields are mapped by position: 0 to Participantcode, 1 to
                            // CCDClientID, 2 to CB, 3 to InstrumentCode and 4 to CashSpreadMTM.
                            // The DataTable converts each string to its column's type.
                            loDrnew["Participantcode"] = lcstring[0];
                            loDrnew["CCDClientID"] = lcstring[1];
                            // Company details are filled only when field 1 parses as an int;
                            // otherwise Company and companycode stay empty.
                            if (int.TryParse(lcstring[1], out lnClientcode) == true)
                            {
                                // Values above 500000 that start with 6 are shifted down by
                                // 500000. For example, 612345 becomes 112345, while 712345 stays
                                // as it is.
                                if (Convert.ToInt32(lcstring[1]) > 500000 && lcstring[1].Substring(0, 1) == "6")
                                {
                                    clientcode = Convert.ToInt32(lcstring[1]) - 500000;
                                }
                                else
                                {
                                    clientcode = Convert.ToInt32(lcstring[1]);
                                }
                                // The account code is matched as the number right-padded with
                                // spaces to ten characters, so 112345 is looked up as 112345
                                // followed by four spaces. No match leaves the company columns
                                // empty.
                                DataRow foundcompany = loCompany.Rows.Find(clientcode.ToString().PadRight(10, ' '));
                                if (foundcompany != null)
                                {
                                    loDrnew["Company"] = foundcompany["shortname"];
                                    loDrnew["companycode"] = foundcompany["accountcode"];
                                }
                            }

                            loDrnew["CB"] = lcstring[2];
                            loDrnew["InstrumentCode"] = lcstring[3];
                            loDrnew["CashSpreadMTM"] = lcstring[4];

                            loDtClients.Rows.Add(loDrnew);

                        }
                        else
                        {
                            // A repeated key adds field 2 to the existing CB, so records of 100
                            // and then 50 leave CB at 150. Both values must convert to integers; a
                            // DBNull CB from the query or a non-integer field throws and ends in
                            // the 0901 handler.
                            dr["CB"] = Convert.ToInt32(dr["CB"]) + Convert.ToInt32(lcstring[2]);
                        }



                    }
                    if (ioStreamReader != null)
                    {
                        ioStreamReader.Close();
                    }

            // AcceptChanges marks every row Unchanged, so the caller cannot tell added or summed
            // rows from loaded ones by RowState.
            loDtClients.AcceptChanges();
                
               
            // On success the message becomes "0" followed by the row count, for example "025" for
            // 25 rows. It does not start with "OK".
            loLdcommon.gcErrormessage = "0" + loDtClients.Rows.Count.ToString();



                
             if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                 loLdcommon.gcConn.Close();
                }
                if (ioStreamReader != null)
                {
                    ioStreamReader.Dispose();
                }
                if (ioStreamWritesuccess != null)
                {
                    ioStreamWritesuccess.Dispose();
                }

                ioStreamWritefailed.Dispose();
                if (loCompany != null)
                {
                    loCompany.Rows.Clear();
                    loCompany.Dispose();
                }
                loCompany = null;
                if (loDt != null)
                {
                    loDt.Rows.Clear();
                    loDt.Dispose();
                }
                loDt = null;
                lcSqlstring = null;
                // Returning here still runs the finally block, which disposes and nulls the
                // connection after this table is handed back.
                return loDtClients;


            }
            catch (Exception lcException)
            {
                // The line number is read from the stack trace text as the digits after the first
                // :line marker. It stays 0 when the trace carries no line information.
                int linenumber = 0;
                if (System.Text.RegularExpressions.Regex.IsMatch(lcException.StackTrace, ":line"))
                {
                    if (System.Text.RegularExpressions.Regex.Match(lcException.StackTrace, ":line").Index > 0)
                    {
                        // The offset of 6 steps over the five characters of :line and the space
                        // that follows them.
                        linenumber = Convert.ToInt32(System.Text.RegularExpressions.Regex.Match(lcException.StackTrace.Substring(lcException.StackTrace.IndexOf(":line", 0) + 6), "^[0-9]+").Value);
                    }
                }

                loLdcommon.gcErrormessage = "0901 Unhandled Exception Occurred : " + lcException.Message + Environment.NewLine + "Error Occured in " + MethodBase.GetCurrentMethod().Name + " At " + " Line number : " + linenumber;
                // lcSqlstring is logged with the error. It holds the fund query if the failure
                // came after the query was built, and an empty string before that.
                loLdcommon.WriteToErrorLog(MethodBase.GetCurrentMethod().Name, lcException.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, lcSqlstring);

                if (ioStreamWritesuccess != null)
                {
                    ioStreamWritesuccess.Close();
                }
                if (ioStreamWritefailed != null)
                {
                    ioStreamWritefailed.Close();
                }
                if (ioStreamReader != null)
                {
                    ioStreamReader.Close();
                }
                if (ioStreamWritesuccess != null)
                {
                    ioStreamWritesuccess.Dispose();
                }
                if (ioStreamWritefailed != null)
                {
                    ioStreamWritefailed.Dispose();
                }
                if (ioStreamReader != null)
                {
                    ioStreamReader.Dispose();
                }
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return null;

            }
            finally
            {
                // The finally block runs after every return inside the try, on success or failure.
                // The adapter and connection are released there, and gcConn is left null for the
                // caller.
                if (loLdcommon.moDataadapter != null)
                {
                    loLdcommon.moDataadapter.Dispose();
                }
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }




        }
    }
}
