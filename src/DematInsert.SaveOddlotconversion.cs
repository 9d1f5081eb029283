/*
 * Builds a tilde-separated text file of odd-lot conversion lines from an XML odd-lot file and the
 * open shortages of clients with no mobile number. SaveOddlotconversion first checks process
 * bitness, the open connection and the input file. It then reads the XML into a DataTable and asks
 * Shortage.Shortdelivery for shortages with a balance above zero and status 'P', filtered by
 * exchange, book type and settlement. Each odd-lot row's quantity is spread over its matching
 * shortages, one line per shortage, and any remainder gets a final line. Status travels through
 * loLdcommon: "OK" plus tcExportOddlotFile on success, otherwise an empty string or null with
 * gcErrormessage set, and gcConn is disposed and set to null once the try block is entered.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BLL;
using Ldcommon;
using Oracle.ManagedDataAccess.Client;

namespace DematInsertion

{
    public partial class DematInsert : BllDisposable
    {
        /// <summary>
        /// Callers must tell failure apart from success by the return value. Only "OK" means the
        /// file was written. An empty string comes from the pre-checks, a failed shortage query or
        /// an unusable folder. Null comes from a missing file name, a missing file or an exception.
        /// </summary>
        public String SaveOddlotconversion(Ldcommon.ldclasslibrary loLdcommon,
            string tcOddlotfile, string tcExchangecode, string tcBooktypecode, int tnSettlement, string tcFilepath,
            LdAddon.ldclasslibrary loLdAddon, out string tcExportOddlotFile, DateTime tdTransactiondate)
        {
            // The out parameter must be assigned on every path, so it starts empty and is set to
            // the file name only just before "OK" is returned.
            tcExportOddlotFile = string.Empty;
            // A 32-bit process on a 64-bit OS is turned away. This return comes before the try, so
            // the finally never runs: the connection is closed but not disposed, and gcConn keeps
            // its object.
            if (Environment.Is64BitOperatingSystem is true)
            {
                if (Environment.Is64BitProcess is not true)
                {
                    loLdcommon.gcErrormessage =
                        "Proceed with setup of \"32-bit client\" and try to uninstall \"64-bit client\"";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();

                    return tcExportOddlotFile;
                }
            }

            // This return also comes before the try, so gcConn is left exactly as the caller
            // passed it.
            if (loLdcommon.gcConn.State != ConnectionState.Open)
            {
                loLdcommon.gcErrormessage = "Not connected to database";
                return tcExportOddlotFile;
            }

            StreamWriter sw = null;
            var lcSqlstring = string.Empty;
            try
            {
                // From here on, every return, including these nulls, passes through the finally,
                // which disposes gcConn and sets it to null.
                if (string.IsNullOrEmpty(tcOddlotfile))
                {
                    loLdcommon.gcErrormessage = "File name is empty";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    return null;
                }

                if (File.Exists(tcOddlotfile) is not true)
                {
                    loLdcommon.gcErrormessage = "File not found" + " " + tcOddlotfile + " does not exist";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    return null;
                }

                // Read the oddlot conversion file
                var ldtOddlot = new DataTable();
                // Every column read later (Oddlotqty, Clmtcmpid, CLIENTGROUP, Insurdccode,
                // Deliverydate, Mrktrate) must exist in this table. A missing column or a DBNull
                // value throws inside the loop and ends in the catch, returning null.
                ldtOddlot.ReadXml(tcOddlotfile);

                // dblSettledqty is reset for each odd-lot row. newdeliveryno starts at 1 and is
                // never reset, so delivery numbers keep growing across all rows of the file.
                double dblSettledqty = 0, dblOddlotqty = 0;
                long newdeliveryno = 1;
                // Go through the oddlot conversion file

                var lcExchangecode = tcExchangecode?.Replace("'", "''");
                // Doubling single quotes keeps a code such as O'X inside one SQL literal, 'O''X'.
                // A null code stays null and concatenates as nothing. The unescaped originals are
                // still passed to Shortagedeliveries as separate arguments.
                var lcBooktypecode = tcBooktypecode?.Replace("'", "''");

                // This clause is appended to a query on a table with Branch_code and Cl_accno. It
                // keeps only accounts with no mobile number for this exchange, book type and
                // settlement. The settlement number is inserted unquoted, as a numeric literal.
                var tcConditionstring =
                    " And Branch_code || Cl_accno In (Select Cl.Branch_code || Cl.Cl_accno From Client_accounts Cl Where Cl.Mobileno Is Null " +
                    " And Cl.Exchange_code = '" + lcExchangecode + "'";
                tcConditionstring = tcConditionstring + " And Cl.Book_type = '" + lcBooktypecode + "'";
                tcConditionstring = tcConditionstring + " And Cl.Sett_number = " + tnSettlement.ToString() + ") ";

                // The same client filter, written as a standalone select of Branch_code and
                // Cl_accno.
                var tcConditionhstring =
                    " Select Branch_code, Cl_accno From Client_accounts Cl Where Cl.Mobileno Is Null " +
                    " And Cl.Exchange_code = '" + lcExchangecode + "'";
                tcConditionhstring = tcConditionhstring + " And Cl.Book_type = '" + lcBooktypecode + "'";
                tcConditionhstring = tcConditionhstring + " And Cl.Sett_number = " + tnSettlement.ToString() + ") ";

                // The same select run against DCLIENT_ACCOUNTS; the alias Cl and the mobile-number
                // test are kept.
                var tcConditionhstring1 = tcConditionhstring.Replace("Client_accounts", "DCLIENT_ACCOUNTS");

                // The replacement order matters. "Client_accounts Cl" is renamed first. Then
                // "Cl.Mobileno Is Null" becomes "1 = 1" before the general "Cl." to "CLDY." swap;
                // otherwise that swap would turn it into "CLDY.Mobileno Is Null" and the second
                // replacement would no longer match. The result is an unfiltered-by-mobile query:
                // "... From DCLIENT_ACCOUNTS CLDY Where 1 = 1 And CLDY.Exchange_code = ...".
                var tcConditiondstring = tcConditionhstring.Replace("Client_accounts Cl", "DCLIENT_ACCOUNTS CLDY")
                    .Replace("Cl.Mobileno Is Null", "1 = 1").Replace("Cl.", "CLDY.");

                // Here we pass a condition for shortagedetails
                // to ensure that in above issue it's not required to pass client
                // whose shortage qty in the shortagedetails is 0
                var tcCondition = " And Balance_quantity > 0 And Status ='P' ";

                Shortage.Shortdelivery loShort = new Shortage.Shortdelivery();
                var ldtShort = new DataTable();
                // The shortage rows come back in ldtShort. Success or failure is reported through
                // loLdcommon.gcErrormessage rather than by an exception.
                ldtShort = loShort.Shortagedeliveries(9, 0, "01/01/1900", string.Empty,
                    string.Empty, 1, tcCondition, tcExchangecode, tcBooktypecode, tnSettlement, tcConditionstring,
                    tcConditionhstring, tcConditionhstring1, loLdcommon, tcConditiondstring, string.Empty, loLdAddon,
                    string.Empty, loLdcommon.gcFirmnumber, string.Empty, tdTransactiondate);

                // Anything other than a message starting with "OK" is treated as a failed shortage
                // query. Both tables and the shortage object are released, and the error text left
                // by Shortagedeliveries is kept for the caller.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();

                    ldtOddlot?.Rows?.Clear();
                    ldtOddlot?.Dispose();
                    ldtOddlot = null;
                    ldtShort?.Dispose();
                    ldtShort = null;
                    loShort?.Dispose();
                    loShort = null;
                    return tcExportOddlotFile;
                }

                // Only the returned table is needed from here on, so the shortage object is
                // released before file writing starts.
                loShort?.Dispose();
                loShort = null;

                // The text file should also be created in same
                // place as the other order files. So pass
                // the place to put the file
                var fileOddlotOutputPath = string.Empty;
                // A blank path falls back to the temp folder.
                if (tcFilepath == null || string.IsNullOrEmpty(tcFilepath))
                    fileOddlotOutputPath = Path.GetTempPath();
                else
                    fileOddlotOutputPath = tcFilepath.Trim();

                // CreateDirectory also creates missing parent folders. If it throws, the method
                // returns an empty string with a path message, and the finally still disposes the
                // connection.
                if (Directory.Exists(fileOddlotOutputPath) is not true)
                    try
                    {
                        Directory.CreateDirectory(fileOddlotOutputPath);
                    }
                    catch (Exception)
                    {
                        loLdcommon.gcErrormessage =
                            "Invalid file path or path inaccessible" + " " + fileOddlotOutputPath +
                            " does not exist";
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                            loLdcommon.gcConn.Close();
                        return tcExportOddlotFile;
                    }

                // The name depends only on the trimmed user id and today's local date. A second
                // run by the same user on the same day reuses the name, and StreamWriter
                // overwrites the earlier file.
                var lcOddlotFilename = Path.Combine(fileOddlotOutputPath, loLdcommon.gcUserid.Trim() +
                                       DateTime.Now.ToString("ddMMyyyy") +
                                       "_Oddlot_Converted.txt");
                sw = new StreamWriter(lcOddlotFilename);
                // An XML file with no rows still produces an empty output file and returns "OK".
                for (var lopra = 0; lopra <= ldtOddlot.Rows.Count - 1; lopra++)
                {
                    dblSettledqty = 0;
                    // The quantity read from the file becomes the amount still to be placed for
                    // this row; each written line reduces it.
                    dblOddlotqty = Convert.ToDouble(ldtOddlot.Rows[lopra]["Oddlotqty"]);
                    // Shortages are matched on the ISIN_code column against Clmtcmpid; INS rows
                    // take client groups at or above 500000 and all others take groups below it.
                    // Client_group is numeric, so the quoted '500000' is compared as a number.
                    var lldrSortage = ldtShort.Select("ISIN_code" + "='" +
                                                      Convert.ToString(ldtOddlot.Rows[lopra]["Clmtcmpid"]) +
                                                      "' And Client_group " + (Convert
                                                          .ToString(ldtOddlot.Rows[lopra]["CLIENTGROUP"])
                                                          .Equals("INS") ? ">=" : "<") +
                                                      " '" + "500000" + "'");
                    // A negative quantity skips the row entirely, with no lines at all. A zero
                    // quantity enters the inner loop but writes nothing, and the remainder line is
                    // skipped too. A row with no matching shortages goes straight to the remainder
                    // line with its full quantity.
                    if (dblOddlotqty < 0 || lldrSortage == null) continue;
                    for (var lopa = 0; lopa <= lldrSortage.Length - 1; lopa++)
                    {
                        // Once nothing is left of the row's quantity, later shortages for this row
                        // are passed over without writing a line.
                        if (!(dblOddlotqty > 0)) continue;
                        // Each shortage's Deliveryno plus 9000 is added onto the running number.
                        // Example: starting at 1 with Deliveryno 5 gives 9006; after the increment
                        // below it is 9007, and a next Deliveryno 3 gives 9007 + 3 + 9000 = 18010.
                        newdeliveryno = newdeliveryno +
                                        Convert.ToInt32(lldrSortage[lopa]["Deliveryno"]) + 9000;
                        // The running total is raised before the quantity is chosen, so the test
                        // below compares the total including this shortage against the file
                        // quantity. Example: Oddlotqty 10, installments 6 then 7: the first line
                        // writes 6, the second writes the 4 that is left.
                        dblSettledqty +=
                            Convert.ToDouble(lldrSortage[lopa]["Cl_netqty_installment"]);

                        // Both branches write the same fields and differ only in the flag, M for
                        // INS rows and N otherwise. The fields are: company id (raised by 500000
                        // when below 500000, so 1234 becomes 501234), Insurdccode, delivery date,
                        // delivery number, Mrktrate times 100 (12.5 gives 1250), quantity,
                        // delivery date, ISIN_code, flag, delivery date, delivery number and a
                        // trailing tilde.
                        if (Convert.ToString(ldtOddlot.Rows[lopra]["CLIENTGROUP"]).Equals("INS"))
                            sw?.WriteLine((Convert
                                               .ToInt32(ldtOddlot.Rows[lopra]["Clmtcmpid"]) <
                                           500000
                                ? Convert.ToInt32(ldtOddlot.Rows[lopra]["Clmtcmpid"]) +
                                  500000
                                : Convert.ToInt32(ldtOddlot.Rows[lopra]["Clmtcmpid"])) +
                                          "~" +
                                          Convert.ToString(ldtOddlot.Rows[lopra]["Insurdccode"]) +
                                          "~" + Convert
                                              .ToDateTime(
                                                  ldtOddlot.Rows[lopra][
                                                      "Deliverydate"]).ToString("yyyyMMdd~") +
                                          Convert.ToString(newdeliveryno) + "~" +
                                          Convert.ToString(
                                              Convert.ToDouble(ldtOddlot.Rows[lopra]["Mrktrate"]) *
                                              100) + "~" +
                                          (dblSettledqty <= Convert.ToDouble(
                                              ldtOddlot.Rows[lopra][
                                                  "Oddlotqty"])
                                              ? Convert.ToDouble(
                                                  lldrSortage[lopa][
                                                      "Cl_netqty_installment"])
                                              : dblOddlotqty) + "~" + Convert
                                              .ToDateTime(
                                                  ldtOddlot.Rows[lopra][
                                                      "Deliverydate"]).ToString(
                                                  "yyyyMMdd") +
                                          "~" +
                                          Convert.ToString(lldrSortage[lopa]["ISIN_code"]) +
                                          "~M~" + Convert
                                              .ToDateTime(
                                                  ldtOddlot.Rows[lopra][
                                                      "Deliverydate"]).ToString(
                                                  "yyyyMMdd~") +
                                          Convert.ToString(newdeliveryno) +
                                          "~");
                        else
                            sw?.WriteLine((Convert
                                               .ToInt32(ldtOddlot.Rows[lopra]["Clmtcmpid"]) <
                                           500000
                                ? Convert.ToInt32(ldtOddlot.Rows[lopra]["Clmtcmpid"]) +
                                  500000
                                : Convert.ToInt32(ldtOddlot.Rows[lopra]["Clmtcmpid"])) +
                                          "~" +
                                          Convert.ToString(ldtOddlot.Rows[lopra]["Insurdccode"]) +
                                          "~" + Convert
                                              .ToDateTime(
                                                  ldtOddlot.Rows[lopra][
                                                      "Deliverydate"]).ToString("yyyyMMdd~") +
                                          Convert.ToString(newdeliveryno) + "~" +
                                          Convert.ToString(
                                              Convert.ToDouble(ldtOddlot.Rows[lopra]["Mrktrate"]) *
                                              100) + "~" +
                                          (dblSettledqty <= Convert.ToDouble(
                                              ldtOddlot.Rows[lopra][
                                                  "Oddlotqty"])
                                              ? Convert.ToDouble(
                                                  lldrSortage[lopa][
                                                      "Cl_netqty_installment"])
                                              : dblOddlotqty) + "~" + Convert
                                              .ToDateTime(
                                                  ldtOddlot.Rows[lopra][
                                                      "Deliverydate"]).ToString(
                                                  "yyyyMMdd") +
                                          "~" +
                                          Convert.ToString(lldrSortage[lopa]["ISIN_code"]) +
                                          "~N~" + Convert
                                              .ToDateTime(
                                                  ldtOddlot.Rows[lopra][
                                                      "Deliverydate"]).ToString(
                                                  "yyyyMMdd~") +
                                          Convert.ToString(newdeliveryno) +
                                          "~");

                        // The amount subtracted is the same amount just written, so dblOddlotqty
                        // always equals what is still unplaced. When the running total passes the
                        // file quantity, it drops to zero, and the check at the top of the loop
                        // stops further lines for this row.
                        dblOddlotqty -=
                            dblSettledqty <= Convert.ToDouble(ldtOddlot.Rows[lopra]["Oddlotqty"])
                                ? Convert.ToDouble(
                                    lldrSortage[lopa]["Cl_netqty_installment"])
                                : dblOddlotqty;
                        // Each written shortage line moves the number on by one, so the next
                        // shortage's addition starts from a fresh value.
                        newdeliveryno = newdeliveryno + 1;
                    }

                    // Whatever quantity is left is written as one more line with the next delivery
                    // number; here the ISIN position holds the client group, followed by the M or
                    // N flag.
                    if (dblOddlotqty > 0)
                        sw?.WriteLine((Convert.ToInt32(ldtOddlot.Rows[lopra]["Clmtcmpid"]) <
                                       500000
                            ? Convert.ToInt32(ldtOddlot.Rows[lopra]["Clmtcmpid"]) + 500000
                            : Convert.ToInt32(ldtOddlot.Rows[lopra]["Clmtcmpid"])) + "~" +
                                      Convert.ToString(ldtOddlot.Rows[lopra]["Insurdccode"]) +
                                      "~" +
                                      Convert.ToDateTime(ldtOddlot.Rows[lopra]["Deliverydate"])
                                          .ToString("yyyyMMdd~") +
                                      Convert.ToString(newdeliveryno) + "~" +
                                      Convert.ToString(
                                          Convert.ToDouble(ldtOddlot.Rows[lopra]["Mrktrate"]) *
                                          100) + "~" +
                                      (dblOddlotqty) + "~" +
                                      Convert.ToDateTime(ldtOddlot.Rows[lopra]["Deliverydate"])
                                          .ToString("yyyyMMdd") + "~" +
                                      Convert.ToString(ldtOddlot.Rows[lopra]["CLIENTGROUP"]) +
                                      (Convert.ToString(ldtOddlot.Rows[lopra]["CLIENTGROUP"]).Equals("INS") ? "~M~" : "~N~") +
                                      Convert.ToDateTime(ldtOddlot.Rows[lopra]["Deliverydate"])
                                          .ToString("yyyyMMdd~") +
                                      Convert.ToString(newdeliveryno++) + "~");
                }

                // Closing flushes the buffered lines. The file is complete only after this point,
                // and the out parameter is set only afterwards.
                if (sw != null) sw.Close();
                sw?.Dispose();
                sw = null;
                // On success the connection is only closed here; the finally then disposes it and
                // clears gcConn.
                if (loLdcommon.gcConn.State == ConnectionState.Open) loLdcommon.gcConn.Close();
                tcExportOddlotFile = lcOddlotFilename;
                ldtOddlot?.Dispose();
                ldtOddlot = null;
                ldtShort?.Dispose();
                ldtShort = null;
                return "OK";
            }
            catch (Exception loEx)
            {
                var lnLinenumber = 0;

                // Only the first "line N" in the stack trace is used, which belongs to the
                // innermost frame that has line information.
                if (Regex.IsMatch(loEx.StackTrace, @"line (\d+)"))
                {
                    var tlMatch = Regex.Match(loEx.StackTrace, @"line (\d+)");
                    var li = tlMatch.Index;

                    // A match at index 0 is ignored, since a real frame always has text before
                    // "line". In that case the number stays 0.
                    if (li > 0)
                        lnLinenumber = Convert.ToInt32(tlMatch.Groups[1].Value);
                }

                loLdcommon.gcErrormessage = "Problem while processing request" + Environment.NewLine +
                                            loEx.Message + Environment.NewLine + "Method Name -" +
                                            MethodBase.GetCurrentMethod().Name + " Line Number -" +
                                            lnLinenumber.ToString();
                // lcSqlstring is never assigned in this method, so an empty string is logged as
                // the SQL text.
                loLdcommon.WriteToErrorLog(MethodBase.GetCurrentMethod().Name, loEx.StackTrace,
                    loLdcommon.gcErrormessage,
                    loLdcommon.gcFirmnumber, loLdcommon.gcUserid, lcSqlstring);

                // Closing here keeps whatever lines were already written; the partial file stays
                // on disk, but tcExportOddlotFile remains empty.
                if (sw != null) sw.Close();
                sw?.Dispose();
                sw = null;
                if (loLdcommon.gcConn.State == ConnectionState.Open) loLdcommon.gcConn.Close();
                return null;
            }
            finally
            {
                // The finally runs for every exit after the try starts, success included. Callers
                // must therefore open a new connection on loLdcommon before any further database
                // call.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }
        }
    }
}
