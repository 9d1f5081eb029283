/*
 * Turns a DP9 holding text file into a DataTable of demat holding rows for one settlement. First
 * it checks the process bitness, an open connection, the input path and the date range, and that
 * the settlement master has rows for both the start and end dates. It then reads the file line by
 * line. "000" header records must fall inside the date range, "200" records set the current ISIN,
 * and accepted "301" records are written pipe-delimited to an intermediate data file; each line
 * read is also echoed to an output file with a trailing flag. After that an Oracle block reloads
 * fodpsegment, the intermediate rows are appended to the rows selected from it, and each in-range
 * row is filled in from the ISIN master and the fodpsegment data while the others are deleted.
 * Errors and status go through loLdcommon.gcErrormessage, and the finally block disposes and nulls
 * loLdcommon.gcConn, so each call needs a fresh connection.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Reflection.Emit;
using System.Data.Common;
using System.Linq;
using System.Diagnostics.Eventing.Reader;
using Oracle.ManagedDataAccess.Client;

namespace DematInsertion
{
    /// <summary>
    /// DematInsert
    /// </summary>
    public partial class DematInsert : BLL.BllDisposable
    {
        /// <summary>
        /// Dp9conversion
        /// </summary>
        /// <param name="tnDatasessionid">tnDatasessionid</param>
        /// <param name="tcExchangecode">tcExchangecode</param>
        /// <param name="tcBooktypecode">tcBooktypecode</param>
        /// <param name="tnSettlement">tnSettlement</param>
        /// <param name="loLdcommon"></param>
        /// <param name="tcDp9file">tcDp9file</param>
        /// <param name="tdStartdate">tdStartdate</param>
        /// <param name="tdEnddate">tdEnddate</param>
        /// <param name="tcFilepath">tcFilepath</param>
        /// <param name="tcBackend">tcBackend</param>
        /// <param name="tcBooktype">tcBooktype</param>
        /// <param name="tcCdslbook">tcCdslbook</param>
        /// <param name="loLdAddon"></param>
        /// <param name="loLdmasters"></param>
        /// <returns></returns>
        public System.Data.DataTable dpc9conversion(int tnDatasessionid, string tcExchangecode, string tcBooktypecode, int tnSettlement, Ldcommon.ldclasslibrary loLdcommon, string tcDp9file, DateTime tdStartdate, DateTime tdEnddate, string tcFilepath, string tcBackend, string tcBooktype, string tcCdslbook, LdAddon.ldclasslibrary loLdAddon, Ldmasters.ldclasslibrary loLdmasters)
        {
            #region DECLARE
            // A 32-bit process on a 64-bit OS is rejected before anything else. This return and
            // the one below come before the try, so the finally block does not run and gcConn is
            // left undisposed.
            if (Environment.Is64BitOperatingSystem == true)
            {
                if (Environment.Is64BitProcess == false)
                {
                    // Failures are reported by storing a message in gcErrormessage and returning
                    // null, and callers read the message from there.
                    loLdcommon.gcErrormessage = Validations.getemessage(1);

                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }
            }

            // The caller must open the connection beforehand. No attempt is made to open it here,
            // and it is not closed because it is not open.
            if (loLdcommon.gcConn.State != ConnectionState.Open)
            {
                loLdcommon.gcErrormessage = Validations.getemessage(122);
                return null;
            }

            // The reader and writers are declared before the try and start as null, so the catch
            // block can close and dispose whichever of them were opened before an exception.
            StreamWriter StrWriter = null;
            StreamWriter StrWriterOutput = null;
            StreamReader SReader = null;
            // lcsqlcmd is kept at method scope so the catch block can pass the last SQL text to
            // the error log.
            string lcsqlcmd = string.Empty;
            int lnProductsegment;
            System.Data.DataTable loTable;
            int lncnt;
            string lcDp9filedata;
            string lcDp9fileoutput;
            string lcisin;
            #endregion
            try
            {
                #region Validations
                // A null or empty input path is rejected. None of the streams has been opened yet
                // at this point, so the dispose checks in this block find them null.
                if (String.IsNullOrEmpty(tcDp9file) == true)
                {
                    loLdcommon.gcErrormessage = Validations.getemessage(11018);
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    lcsqlcmd = null;
                    if ((StrWriter != null))
                    {
                        StrWriter.Dispose();
                    }
                    if ((StrWriterOutput != null))
                    {
                        StrWriterOutput.Dispose();
                    }
                    if ((SReader != null))
                    {
                        SReader.Dispose();
                    }
                    loTable = null;
                    return loTable;
                }

                if (File.Exists(tcDp9file) == false)
                {
                    // The error text is made of two stored messages with the missing path placed
                    // between them.
                    loLdcommon.gcErrormessage = Validations.getemessage(11115) + tcDp9file + Validations.getemessage(11142);
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    lcsqlcmd = null;
                    if ((StrWriter != null))
                    {
                        StrWriter.Dispose();
                    }
                    if ((StrWriterOutput != null))
                    {
                        StrWriterOutput.Dispose();
                    }
                    if ((SReader != null))
                    {
                        SReader.Dispose();
                    }
                    loTable = null;
                    return loTable;
                }

                // An end date before the start date is rejected, while equal dates are allowed and
                // give a one-day window.
                if (tdEnddate < tdStartdate)
                {
                    loLdcommon.gcErrormessage = Validations.getemessage(11173);
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    lcsqlcmd = null;
                    if ((StrWriter != null))
                    {
                        StrWriter.Dispose();
                    }
                    if ((StrWriterOutput != null))
                    {
                        StrWriterOutput.Dispose();
                    }
                    if ((SReader != null))
                    {
                        SReader.Dispose();
                    }
                    loTable = null;
                    return loTable;
                }
                #endregion

                // Product segment is fixed at 10 for this lookup, and the empty table created on
                // the next line is replaced at once by the lookup result.
                lnProductsegment = 10;
                loTable = new System.Data.DataTable();
                loTable = loLdAddon.getSettlementmaster(tnDatasessionid, lnProductsegment, tcExchangecode, tcBooktypecode, tnSettlement, tdStartdate, loLdcommon);

                // Success of a library call is detected by comparing the first two characters of
                // gcErrormessage with stored message 1013. A message shorter than two characters
                // makes Substring throw, which lands in the catch block and returns null.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != Validations.getemessage(1013))
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    lcsqlcmd = null;
                    if ((loTable != null))
                    {
                        loTable.Rows.Clear();
                        loTable.Dispose();
                        loTable = null;
                    }
                    if ((StrWriter != null))
                    {
                        StrWriter.Dispose();
                    }
                    if ((StrWriterOutput != null))
                    {
                        StrWriterOutput.Dispose();
                    }
                    if ((SReader != null))
                    {
                        SReader.Dispose();
                    }
                    loTable = null;
                    return loTable;
                }

                // The settlement master must have at least one row for the start date, otherwise
                // the run stops with its own message.
                if (loTable.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = Validations.getemessage(11266);
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    lcsqlcmd = null;
                    if ((loTable != null))
                    {
                        loTable.Rows.Clear();
                        loTable.Dispose();
                        loTable = null;
                    }
                    if ((StrWriter != null))
                    {
                        StrWriter.Dispose();
                    }
                    if ((StrWriterOutput != null))
                    {
                        StrWriterOutput.Dispose();
                    }
                    if ((SReader != null))
                    {
                        SReader.Dispose();
                    }
                    loTable = null;
                    return loTable;
                }

                // The same lookup is repeated for the end date. loTable is overwritten, so only
                // the end-date result is kept, and that is used only to check that rows exist.
                loTable = loLdAddon.getSettlementmaster(tnDatasessionid, lnProductsegment, tcExchangecode, tcBooktypecode, tnSettlement, tdEnddate, loLdcommon);

                if (loLdcommon.gcErrormessage.Substring(0, 2) != Validations.getemessage(1013))
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    lcsqlcmd = null;
                    if ((loTable != null))
                    {
                        loTable.Rows.Clear();
                        loTable.Dispose();
                        loTable = null;
                    }
                    if ((StrWriter != null))
                    {
                        StrWriter.Dispose();
                    }
                    if ((StrWriterOutput != null))
                    {
                        StrWriterOutput.Dispose();
                    }
                    if ((SReader != null))
                    {
                        SReader.Dispose();
                    }
                    loTable = null;
                    return loTable;
                }

                // An empty end-date result uses a different message from the start-date case, so
                // the user can tell which end of the range has no settlement.
                if (loTable.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = Validations.getemessage(11448);
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    lcsqlcmd = null;
                    if ((loTable != null))
                    {
                        loTable.Rows.Clear();
                        loTable.Dispose();
                        loTable = null;
                    }
                    if ((StrWriter != null))
                    {
                        StrWriter.Dispose();
                    }
                    if ((StrWriterOutput != null))
                    {
                        StrWriterOutput.Dispose();
                    }
                    if ((SReader != null))
                    {
                        SReader.Dispose();
                    }
                    loTable = null;
                    return loTable;
                }

                string lcfilepath = string.Empty;

                // A blank target folder falls back to the user's temp directory. A null tcFilepath
                // throws on Trim and ends in the catch block.
                if (tcFilepath.Trim() == "")
                {
                    lcfilepath = Path.GetTempPath();
                }
                else
                {
                    lcfilepath = tcFilepath.Trim();
                }

                if (Directory.Exists(lcfilepath) == false)
                {
                    // When the folder is missing and Createdirectory returns false, the method
                    // returns null without setting a message of its own.
                    if (loLdcommon.Createdirectory(lcfilepath) == false)
                    {
                        lcsqlcmd = null;
                        if ((loTable != null))
                        {
                            loTable.Rows.Clear();
                            loTable.Dispose();
                            loTable = null;
                        }
                        if ((StrWriter != null))
                        {
                            StrWriter.Dispose();
                        }
                        if ((StrWriterOutput != null))
                        {
                            StrWriterOutput.Dispose();
                        }
                        if ((SReader != null))
                        {
                            SReader.Dispose();
                        }
                        loTable = null;
                        return loTable;
                    }
                }

                // The intermediate data file name is built from the folder, exchange, book type,
                // user id and a second-resolution timestamp, for example
                // folder\EX_BT_U1_<yyyyMMddHHmmss>_DP9ISINFULL.TXT. The backslash separator is
                // added even when the folder already ends with one.
                lcDp9filedata = lcfilepath + @"\" + tcExchangecode.Trim() + "_" + tcBooktypecode.Trim() + "_" + loLdcommon.gcUserid.Trim() + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_DP9ISINFULL.TXT";
                StrWriter = new StreamWriter(lcDp9filedata);

                // The output file takes its timestamp from a separate DateTime.Now call, so its
                // timestamp can differ from the data file's by a second. Two runs by the same user
                // within the same second would target the same file names.
                lcDp9fileoutput = lcfilepath + @"\" + tcExchangecode.Trim() + "_" + tcBooktypecode.Trim() + "_" + loLdcommon.gcUserid.Trim() + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_DP9ISINFULL_OUTPUT.TXT";
                StrWriterOutput = new StreamWriter(lcDp9fileoutput);

                // lcisin carries the ISIN from the latest "200" record to every "301" record after
                // it, until the next "200" record.
                lcisin = string.Empty;

                #region READING INPUT FILE
                SReader = File.OpenText(tcDp9file);

                // Peek returns -1 only at end of stream, so every line, including the last one
                // without a newline, is processed.
                while (SReader.Peek() != -1)
                {
                    string lcData = SReader.ReadLine();

                    int lcDataLength = lcData.Length;

                    if (lcData.Length >= 3)
                    {
                        // A "000" header is split on '~', and fields 3 and 4 hold the file's
                        // period in ddMMyyyy form. The run is rejected unless that period lies
                        // within tdStartdate..tdEnddate. For example, a range of day 1 to day 30
                        // accepts a header of day 5 to day 10 but rejects day 0 to day 10.
                        if (lcData.Substring(0, 3) == "000")
                        {
                            string[] splitarray = lcData.Split('~');
                            DateTime fromDate = DateTime.ParseExact(splitarray[3], "ddMMyyyy", CultureInfo.CreateSpecificCulture("en-GB"));
                            DateTime toDate = DateTime.ParseExact(splitarray[4], "ddMMyyyy", CultureInfo.CreateSpecificCulture("en-GB"));

                            if (tdStartdate > fromDate || tdEnddate < toDate)
                            {
                                loLdcommon.gcErrormessage = Validations.getemessage(11705);
                                // The streams are closed here and then disposed again below.
                                // Calling Dispose after Close on these streams is harmless.
                                StrWriter.Close();
                                StrWriterOutput.Close();
                                SReader.Close();
                                if (loLdcommon.gcConn.State == ConnectionState.Open)
                                {
                                    loLdcommon.gcConn.Close();
                                }
                                lcsqlcmd = null;
                                if ((loTable != null))
                                {
                                    loTable.Rows.Clear();
                                    loTable.Dispose();
                                    loTable = null;
                                }
                                if ((StrWriter != null))
                                {
                                    StrWriter.Dispose();
                                }
                                if ((StrWriterOutput != null))
                                {
                                    StrWriterOutput.Dispose();
                                }
                                if ((SReader != null))
                                {
                                    SReader.Dispose();
                                }
                                loTable = null;
                                return loTable;
                            }
                        }
                    }

                    if (lcData.Length >= 3)
                    {
                        // A "200" record is read only if it has at least 12 characters. The ISIN
                        // is taken as the 12 characters starting at index 3, so a line needs at
                        // least 15 characters or Substring throws.
                        if (lcData.Substring(0, 3) == "200")
                        {
                            if (lcData.Length >= 12)
                            {
                                lcisin = lcData.Substring(3, 12);
                            }
                        }
                    }

                    // Only "301" records that contain "-C" and no "--" are parsed into from, to
                    // and quantity. All other lines pass straight to the echo at the end of the
                    // loop.
                    if (lcData.Length >= 3 && lcData.Substring(0, 3) == "301")
                    {
                        if (lcData.Contains("-C"))
                        {
                            if (!lcData.Contains("--"))
                            {
                                string lcFrom = string.Empty;
                                string lcTo = string.Empty;
                                string lcQty = string.Empty;
                                // ldtDate stays at DateTime.MinValue when none of the branches
                                // below sets it, and that value is what appears in the echo line.
                                DateTime ldtDate = default(DateTime);

                                if (lcData.Contains("---C"))
                                {
                                    // The record date is parsed from the text starting at index 3
                                    // with the ddMMyyyy pattern. A date outside the requested
                                    // range aborts the whole run and does not just skip the line.
                                    ldtDate = DateTime.ParseExact(lcData.Substring(3, 10), "ddMMyyyy", CultureInfo.CreateSpecificCulture("en-GB"));

                                    if (tdStartdate > ldtDate || tdEnddate < ldtDate)
                                    {
                                        loLdcommon.gcErrormessage = Validations.getemessage(11906);
                                        StrWriter.Close();
                                        StrWriterOutput.Close();
                                        SReader.Close();
                                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                                        {
                                            loLdcommon.gcConn.Close();
                                        }
                                        lcsqlcmd = null;
                                        if ((loTable != null))
                                        {
                                            loTable.Rows.Clear();
                                            loTable.Dispose();
                                            loTable = null;
                                        }
                                        if ((StrWriter != null))
                                        {
                                            StrWriter.Dispose();
                                        }
                                        if ((StrWriterOutput != null))
                                        {
                                            StrWriterOutput.Dispose();
                                        }
                                        if ((SReader != null))
                                        {
                                            SReader.Dispose();
                                        }
                                        loTable = null;
                                        return loTable;
                                    }

                                    // The "from" field is scanned starting 4 characters after the
                                    // first '/'. Leading blanks are appended until the first
                                    // non-blank character, and the scan stops at the next space or
                                    // '/'. If the line ends without a terminator, Substring is
                                    // called at the line length, throws, and the catch block
                                    // returns null.
                                    for (lncnt = (lcData.IndexOf(@"/") + 4); lncnt <= lcDataLength; lncnt++)
                                    {
                                        if (lcData.Substring(lncnt, 1) == " " | lcData.Substring(lncnt, 1) == "/")
                                        {
                                            if (lcFrom.Trim() != "")
                                            {
                                                break;
                                            }
                                        }
                                        lcFrom += lcData.Substring(lncnt, 1);
                                    }

                                    // The "to" field starts 6 characters after "-JC" and is
                                    // collected with the same space-or-slash rule as "from".
                                    for (lncnt = (lcData.IndexOf("-JC") + 6); lncnt <= lcDataLength; lncnt++)
                                    {
                                        if (lcData.Substring(lncnt, 1) == " " | lcData.Substring(lncnt, 1) == "/")
                                        {
                                            if (lcTo.Trim() != "")
                                            {
                                                break;
                                            }
                                        }
                                        lcTo += lcData.Substring(lncnt, 1);
                                    }

                                    // A "to" value that starts with "IN" is continued from where
                                    // the previous scan stopped. Characters are appended up to the
                                    // next '/' and spaces are skipped, so "IN3012" followed by "
                                    // 3456789012/" becomes "IN30123456789012", 16 characters,
                                    // which is the length the acceptance check requires.
                                    if (lcTo.Substring(0, 2) == "IN")
                                    {
                                        for (lncnt = lncnt; lncnt <= lcDataLength; lncnt++)
                                        {
                                            if (lcData.Substring(lncnt, 1) == "/")
                                            {
                                                if (lcTo.Trim() != "")
                                                {
                                                    break;
                                                }
                                            }

                                            if (lcData.Substring(lncnt, 1) != " ")
                                            {
                                                lcTo += lcData.Substring(lncnt, 1);
                                            }
                                        }
                                    }

                                    // The quantity starts 3 characters after the first "-C" and
                                    // ends at the next space or '/' once it holds a non-blank
                                    // character.
                                    lncnt = lcData.IndexOf("-C") + 3;

                                    for (lncnt = lncnt; lncnt <= lcDataLength; lncnt++)
                                    {
                                        if (lcData.Substring(lncnt, 1) == " " | lcData.Substring(lncnt, 1) == "/")
                                        {
                                            if (lcQty.Trim() != "")
                                            {
                                                break;
                                            }
                                        }
                                        lcQty += lcData.Substring(lncnt, 1);
                                    }
                                }
                                else if (lcData.Contains("------C"))
                                {
                                    // This layout repeats the date read and range check of the
                                    // branch above. Only the markers used to find the fields
                                    // differ.
                                    ldtDate = DateTime.ParseExact(lcData.Substring(3, 10), "ddMMyyyy", CultureInfo.CreateSpecificCulture("en-GB"));

                                    if (tdStartdate > ldtDate || tdEnddate < ldtDate)
                                    {
                                        loLdcommon.gcErrormessage = Validations.getemessage(11906);
                                        StrWriter.Close();
                                        StrWriterOutput.Close();
                                        SReader.Close();
                                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                                        {
                                            loLdcommon.gcConn.Close();
                                        }
                                        lcsqlcmd = null;
                                        if ((loTable != null))
                                        {
                                            loTable.Rows.Clear();
                                            loTable.Dispose();
                                            loTable = null;
                                        }
                                        if ((StrWriter != null))
                                        {
                                            StrWriter.Dispose();
                                        }
                                        if ((StrWriterOutput != null))
                                        {
                                            StrWriterOutput.Dispose();
                                        }
                                        if ((SReader != null))
                                        {
                                            SReader.Dispose();
                                        }
                                        loTable = null;
                                        return loTable;
                                    }

                                    // Here "from" starts 10 characters after the "------C" marker,
                                    // and "to" starts 6 characters after "-PMC".
                                    for (lncnt = (lcData.IndexOf("------C") + 10); lncnt <= lcDataLength; lncnt++)
                                    {
                                        if (lcData.Substring(lncnt, 1) == " " | lcData.Substring(lncnt, 1) == "/")
                                        {
                                            if (lcFrom.Trim() != "")
                                            {
                                                break;
                                            }
                                        }
                                        lcFrom += lcData.Substring(lncnt, 1);
                                    }

                                    for (lncnt = (lcData.IndexOf("-PMC") + 6); lncnt <= lcDataLength; lncnt++)
                                    {
                                        if (lcData.Substring(lncnt, 1) == " " | lcData.Substring(lncnt, 1) == "/")
                                        {
                                            if (lcTo.Trim() != "")
                                            {
                                                break;
                                            }
                                        }
                                        lcTo += lcData.Substring(lncnt, 1);
                                    }

                                    if (lcTo.Substring(0, 2) == "IN")
                                    {
                                        for (lncnt = lncnt; lncnt <= lcDataLength; lncnt++)
                                        {
                                            if (lcData.Substring(lncnt, 1) == "/")
                                            {
                                                if (lcTo.Trim() != "")
                                                {
                                                    break;
                                                }
                                            }

                                            if (lcData.Substring(lncnt, 1) != " ")
                                            {
                                                lcTo += lcData.Substring(lncnt, 1);
                                            }
                                        }
                                    }

                                    lncnt = lcData.IndexOf("-C") + 3;

                                    for (lncnt = lncnt; lncnt <= lcDataLength; lncnt++)
                                    {
                                        if (lcData.Substring(lncnt, 1) == " " | lcData.Substring(lncnt, 1) == "/")
                                        {
                                            if (lcQty.Trim() != "")
                                            {
                                                break;
                                            }
                                        }
                                        lcQty += lcData.Substring(lncnt, 1);
                                    }
                                }
                                else
                                {
                                    // In this layout the fields follow "//C" directly: "from" is
                                    // read first, then "to" and its optional "IN" continuation
                                    // pick up from where the previous scan stopped.
                                    lncnt = lcData.IndexOf(@"//C") + 3;
                                    
                                    if (lncnt > 0)
                                    {
                                        ldtDate = DateTime.ParseExact(lcData.Substring(3, 10), "ddMMyyyy", CultureInfo.CreateSpecificCulture("en-GB"));

                                        if (tdStartdate > ldtDate || tdEnddate < ldtDate)
                                        {
                                            loLdcommon.gcErrormessage = Validations.getemessage(11906);
                                            StrWriter.Close();
                                            StrWriterOutput.Close();
                                            SReader.Close();
                                            if (loLdcommon.gcConn.State == ConnectionState.Open)
                                            {
                                                loLdcommon.gcConn.Close();
                                            }
                                            lcsqlcmd = null;
                                            if ((loTable != null))
                                            {
                                                loTable.Rows.Clear();
                                                loTable.Dispose();
                                                loTable = null;
                                            }
                                            if ((StrWriter != null))
                                            {
                                                StrWriter.Dispose();
                                            }
                                            if ((StrWriterOutput != null))
                                            {
                                                StrWriterOutput.Dispose();
                                            }
                                            if ((SReader != null))
                                            {
                                                SReader.Dispose();
                                            }
                                            loTable = null;
                                            return loTable;
                                        }

                                        for (lncnt = lncnt; lncnt <= lcDataLength; lncnt++)
                                        {
                                            if (lcData.Substring(lncnt, 1) == " " | lcData.Substring(lncnt, 1) == "/")
                                            {
                                                if (lcFrom.Trim() != "")
                                                {
                                                    break;
                                                }
                                            }
                                            lcFrom += lcData.Substring(lncnt, 1);
                                        }

                                        // Unlike "from", this scan skips spaces, so any blanks
                                        // read before the terminator are dropped from "to" rather
                                        // than kept.
                                        for (lncnt = lncnt; lncnt <= lcDataLength; lncnt++)
                                        {
                                            if (lcData.Substring(lncnt, 1) == " " | lcData.Substring(lncnt, 1) == "/")
                                            {
                                                if (lcTo.Trim() != "")
                                                {
                                                    break;
                                                }
                                            }

                                            if (lcData.Substring(lncnt, 1) == " ")
                                            {
                                            }
                                            else
                                            {
                                                lcTo += lcData.Substring(lncnt, 1);
                                            }
                                        }

                                        if (lcTo.Substring(0, 2) == "IN")
                                        {
                                            for (lncnt = lncnt; lncnt <= lcDataLength; lncnt++)
                                            {
                                                if (lcData.Substring(lncnt, 1) == "/")
                                                {
                                                    if (lcTo.Trim() != "")
                                                    {
                                                        break;
                                                    }
                                                }

                                                if (lcData.Substring(lncnt, 1) != " ")
                                                {
                                                    lcTo += lcData.Substring(lncnt, 1);
                                                }
                                            }
                                        }

                                        // The quantity is found again from the first "-C" in the
                                        // line and not from where the "to" scan stopped.
                                        lncnt = lcData.IndexOf("-C") + 3;

                                        for (lncnt = lncnt; lncnt <= lcDataLength; lncnt++)
                                        {
                                            // This is the same stop rule as the other quantity
                                            // loops: stop at a space or '/' once the quantity is
                                            // non-blank.
                                            if ((lcData.Substring(lncnt, 1) == " " || lcData.Substring(lncnt, 1) == "/") && lcQty.Trim() != "")
                                            {
                                                break;
                                            }
                                            lcQty += lcData.Substring(lncnt, 1);
                                        }
                                    }
                                }

                                if (ldtDate.ToString() != "")
                                {
                                    // A record is accepted only when "from", "to" and quantity are
                                    // all non-blank, "to" is exactly 16 characters, and both
                                    // "from" and quantity parse as double. Every other parsed
                                    // record is echoed with flag true.
                                    if (lcFrom.Trim() != "")
                                    {
                                        if (lcTo.Trim() != "")
                                        {
                                            if (lcQty.Trim() != "" && lcTo.Length == 16)
                                            {
                                                if ((double.TryParse(lcFrom, out double value)) && (double.TryParse(lcQty, out double value2)))
                                                {
                                                    // Each data line has the form isin|date|from|to|qty|
                                                    // with a trailing pipe. The date is written with
                                                    // DateTime.ToString() in the current culture, and it
                                                    // is read back with Convert.ToDateTime further down,
                                                    // so both steps rely on the same culture.
                                                    StrWriter.WriteLine(lcisin + "|" + ldtDate.ToString() + "|" + lcFrom + "|" + lcTo + "|" + lcQty + "|");
                                                    // Accepted lines are echoed with padding and the
                                                    // flag "false". continue skips the generic echo at
                                                    // the end of the loop, so each input line is written
                                                    // only once.
                                                    StrWriterOutput.WriteLine(lcData + "                        |||||||false");
                                                    continue;
                                                }
                                            }
                                        }
                                    }
                                }
                                // A rejected "301" record is echoed together with the date, from,
                                // to and quantity it produced, so the output file shows why it was
                                // not accepted. The flag is "true".
                                StrWriterOutput.WriteLine(lcData + "     DATE : " + ldtDate.ToString() + " FROM : " + lcFrom + "          TO : " + lcTo + "         QTY : " + lcQty + "         |||||||true");
                                continue;
                            }
                        }
                    }
                    // Every line that is not a parsed "301" record is echoed unchanged with the
                    // flag "true".
                    StrWriterOutput.WriteLine(lcData + "                        |||||||true");
                }

                // The data writer must be closed, which also flushes it, before the same file is
                // reopened for reading below. Otherwise buffered lines could be missing, or the
                // open handle could block the read.
                if (StrWriter != null)
                {
                    StrWriter.Close();
                }
                if (StrWriterOutput != null)
                {
                    StrWriterOutput.Close();
                }
                if (SReader != null)
                {
                    SReader.Close();
                }
                #endregion

                lcsqlcmd = string.Empty;
                // This Oracle text empties fodpsegment and then walks schedulemaster descriptions
                // for the firm, ordered by coderefid and then fromdate descending. Each
                // description is cut at fixed positions: ISIN in the first 12 characters, bodpid
                // in characters 13–20, account in 21–28, holding date in 29–36, time in 37–42 and
                // quantity from 43 to the end. Oracle treats a substr start of 0 as 1.
                lcsqlcmd = " truncate table fodpsegment ";
                lcsqlcmd = lcsqlcmd + " declare ";
                lcsqlcmd = lcsqlcmd + " cursor mycur is ";
                lcsqlcmd = lcsqlcmd + " ( ";
                lcsqlcmd = lcsqlcmd + " select description from schedulemaster where firmnumber=:firmnumber ";
                lcsqlcmd = lcsqlcmd + " order by coderefid,fromdate desc ";
                lcsqlcmd = lcsqlcmd + " ) ";
                lcsqlcmd = lcsqlcmd + " loop ";
                lcsqlcmd = lcsqlcmd + " begin ";
                lcsqlcmd = lcsqlcmd + " insert into fodpsegment(isin, bodpid, account, holdingdate, holdingtime, holdingqty)  ";
                lcsqlcmd = lcsqlcmd + " values (trim(substr(mycur.description,0,12)), trim(substr(mycur.description,13,8)), trim(substr(mycur.description,21,8)), trim(substr(mycur.description,29,8)), trim(substr(mycur.description,37,6)), trim(substr(mycur.description,43,length(mycur.description)))); ";
                lcsqlcmd = lcsqlcmd + " end; ";
                lcsqlcmd = lcsqlcmd + " end loop; ";
                lcsqlcmd = lcsqlcmd + " end; ";

                // The block is run through the adapter's Fill with the firm number bound as a
                // parameter. loTable_cdslbo receives whatever that command returns, and it is
                // later searched for DPID, ACCOUNT and YOURREFNO columns.
                loLdcommon.moDataadapter = new OracleDataAdapter(lcsqlcmd, loLdcommon.gcConn);
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add(new OracleParameter("firmnumber", loLdcommon.gcFirmnumber));
                System.Data.DataTable loTable_cdslbo = new System.Data.DataTable();
                loLdcommon.moDataadapter.Fill(loTable_cdslbo);

                lcsqlcmd = string.Empty;
                // The select returns the fodpsegment rows that have no bodpid or account, an ISIN
                // that is not 12 characters long, or no matching client for the firm. It also adds
                // the placeholder columns used later, so the filled table already has the full
                // result schema. These selected rows stay in the result next to the rows taken
                // from the file.
                lcsqlcmd = " select trim(a.bodpid) as bodpid, trim(a.account) as account, trim(a.isin) as isin, a.holdingdate, a.holdingqty, ";
                lcsqlcmd = lcsqlcmd + " trim('') as foliono, 0 as oldqty, 0 as newqty,trim('') as yourrefno, ";
                lcsqlcmd = lcsqlcmd + " trim('') as insertiontype,trim('') as booktype , trim('') as cdslbook,  ";
                lcsqlcmd = lcsqlcmd + " 0 as settlementno,trim('') as exchange,trim('') as symbol,'1900.01.01' as unlockdate  ";
                lcsqlcmd = lcsqlcmd + " from fodpsegment a ";
                lcsqlcmd = lcsqlcmd + " left join client c ";
                lcsqlcmd = lcsqlcmd + " on (a.bodpid=c.dpid ";
                lcsqlcmd = lcsqlcmd + " and a.account=c.dpcltnumber) ";
                lcsqlcmd = lcsqlcmd + " where a.bodpid is null or a.bodpid='' or length(a.isin)!=12 or a.account is null or a.account='' or c.firmnumber is null ";

                loLdcommon.moDataadapter = new OracleDataAdapter(lcsqlcmd, loLdcommon.gcConn);
                System.Data.DataTable loTable_Interfacedpholding = new System.Data.DataTable();
                loLdcommon.moDataadapter.Fill(loTable_Interfacedpholding);

                #region READING INPUT FILE
                // The intermediate file written above is reopened, and each accepted record
                // becomes a new row in the table just filled.
                SReader = File.OpenText(lcDp9filedata);

                string[] lcReadData;
                DataRow ldrowData;

                while (SReader.Peek() != -1)
                {
                    // Split on '|' gives five fields plus an empty one from the trailing pipe. The
                    // parsed "from" value goes into BODPID and the "to" value into ACCOUNT.
                    lcReadData = SReader.ReadLine().Split('|');
                    ldrowData = loTable_Interfacedpholding.NewRow();
                    // Oracle returns unquoted aliases in upper case, and DataRow name lookup falls
                    // back to a case-insensitive match, so these names match the selected columns.
                    ldrowData["ISIN"] = lcReadData[0];
                    ldrowData["HOLDINGDATE"] = lcReadData[1];
                    ldrowData["BODPID"] = lcReadData[2];
                    ldrowData["ACCOUNT"] = lcReadData[3];
                    ldrowData["HOLDINGQTY"] = lcReadData[4];
                    ldrowData["FOLIONO"] = "";
                    ldrowData["YOURREFNO"] = "";
                    ldrowData["INSERTIONTYPE"] = "";
                    ldrowData["SETTLEMENTNO"] = 0;
                    ldrowData["OLDQTY"] = 0;
                    ldrowData["CDSLBOOK"] = "";
                    ldrowData["EXCHANGE"] = "";
                    loTable_Interfacedpholding.Rows.Add(ldrowData);
                }

                if (SReader != null)
                {
                    SReader.Close();
                }
                #endregion

                // The ISIN master is fetched with fixed filter arguments and the given backend.
                // Its CLIENTCODE column is matched against each row's ISIN to find a folio number.
                DataTable loTable_clientmaster = loLdmasters.getIsinmaster(1, 1, "", "", "", tcBackend, 1, loLdcommon);

                // The same two-character success check as above is applied. On failure every table
                // and stream created so far is released before returning null.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != Validations.getemessage(1013))
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    if ((loTable != null))
                    {
                        loTable.Rows.Clear();
                        loTable.Dispose();
                        loTable = null;
                    }
                    if ((loTable_clientmaster != null))
                    {
                        loTable_clientmaster.Rows.Clear();
                        loTable_clientmaster.Dispose();
                        loTable_clientmaster = null;
                    }
                    if ((loTable_cdslbo != null))
                    {
                        loTable_cdslbo.Rows.Clear();
                        loTable_cdslbo.Dispose();
                        loTable_cdslbo = null;
                    }
                    if ((StrWriter != null))
                    {
                        StrWriter.Dispose();
                    }
                    if ((StrWriterOutput != null))
                    {
                        StrWriterOutput.Dispose();
                    }
                    if ((SReader != null))
                    {
                        SReader.Dispose();
                    }
                    loTable = null;
                    return loTable;
                }

                // All rows are visited, both those from the SQL select and those from the file.
                // Delete only marks a row until AcceptChanges, so row indexes do not shift during
                // the loop.
                for (int lnRow = 0; lnRow <= loTable_Interfacedpholding.Rows.Count - 1; lnRow++)
                {
                    // The holding date is converted back to a DateTime and compared inclusively
                    // with both ends of the requested range.
                    DateTime ltHoldingdate = Convert.ToDateTime(loTable_Interfacedpholding.Rows[lnRow]["HOLDINGDATE"]);

                    if (ltHoldingdate >= tdStartdate && ltHoldingdate <= tdEnddate)
                    {
                        // The first ISIN master row whose CLIENTCODE equals the ISIN supplies
                        // FOLIONO. With no match the row keeps the empty folio set when it was
                        // added.
                        DataRow[] folio = loTable_clientmaster.Select("CLIENTCODE = '" + Convert.ToString(loTable_Interfacedpholding.Rows[lnRow]["ISIN"]) + "'");

                        if (folio.Length > 0)
                        {
                            loTable_Interfacedpholding.Rows[lnRow]["FOLIONO"] = folio[0]["FOLIONO"];
                        }

                        // ACCOUNT must be at least 16 characters. Its first 8 characters plus "00"
                        // form the DP id and the next 8 plus "00" the account, so
                        // "IN30123456789012" gives "IN30123400" and "5678901200". A shorter value
                        // throws and ends in the catch block.
                        string lcDPId = Convert.ToString(loTable_Interfacedpholding.Rows[lnRow]["ACCOUNT"]).Substring(0, 8) + "00";

                        string lcAccountNumber = Convert.ToString(loTable_Interfacedpholding.Rows[lnRow]["ACCOUNT"]).Substring(8, 8) + "00";

                        // The first row of loTable_cdslbo with that DP id and account supplies
                        // YOURREFNO. With no match the existing value is left unchanged.
                        DataRow[] dpclosing = loTable_cdslbo.Select("DPID = '" + lcDPId + "' and ACCOUNT = '" + lcAccountNumber + "'");

                        if (dpclosing.Length > 0)
                        {
                            loTable_Interfacedpholding.Rows[lnRow]["YOURREFNO"] = Convert.ToString(dpclosing[0]["YOURREFNO"]);
                        }

                        // The parsed DateTime is written back so that HOLDINGDATE holds a date
                        // value, whichever form the row held before.
                        loTable_Interfacedpholding.Rows[lnRow]["HOLDINGDATE"] = ltHoldingdate;

                        // The book type, CDSL book, settlement number and exchange from the
                        // request are stamped onto every row kept, and OLDQTY is set to the
                        // holding quantity.
                        loTable_Interfacedpholding.Rows[lnRow]["INSERTIONTYPE"] = tcBooktype;

                        loTable_Interfacedpholding.Rows[lnRow]["CDSLBOOK"] = tcCdslbook;

                        loTable_Interfacedpholding.Rows[lnRow]["SETTLEMENTNO"] = tnSettlement;

                        loTable_Interfacedpholding.Rows[lnRow]["OLDQTY"] = loTable_Interfacedpholding.Rows[lnRow]["HOLDINGQTY"]; 

                        loTable_Interfacedpholding.Rows[lnRow]["EXCHANGE"] = tcExchangecode;
                    }
                    else
                    {
                        // Rows dated outside the range are marked deleted. They are removed by the
                        // AcceptChanges call after the loop.
                        loTable_Interfacedpholding.Rows[lnRow].Delete();
                    }
                }

                // AcceptChanges drops the deleted rows and marks the remaining ones Unchanged, so
                // the caller sees only in-range rows with no pending changes.
                loTable_Interfacedpholding.AcceptChanges();
                
                // On success gcErrormessage holds a row-count text, for example "Last Processed
                // Record No : 42" when 42 rows remain.
                loLdcommon.gcErrormessage = "Last Processed Record No : " + loTable_Interfacedpholding.Rows.Count.ToString();
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                #region Free
                lcsqlcmd = null;
                // The settlement master, ISIN master and loTable_cdslbo tables are only needed
                // inside this method and are released here. Only loTable_Interfacedpholding is
                // returned.
                if ((loTable != null))
                {
                    loTable.Rows.Clear();
                    loTable.Dispose();
                    loTable = null;
                }
                if ((loTable_clientmaster != null))
                {
                    loTable_clientmaster.Rows.Clear();
                    loTable_clientmaster.Dispose();
                    loTable_clientmaster = null;
                }
                if ((loTable_cdslbo != null))
                {
                    loTable_cdslbo.Rows.Clear();
                    loTable_cdslbo.Dispose();
                    loTable_cdslbo = null;
                }
                if ((StrWriter != null))
                {
                    StrWriter.Dispose();
                }
                if ((StrWriterOutput != null))
                {
                    StrWriterOutput.Dispose();
                }
                if ((SReader != null))
                {
                    SReader.Dispose();
                }
                #endregion
                return loTable_Interfacedpholding;
            }
            catch (Exception lo_Exp)
            {
                // StackLine stays 0 unless the stack trace contains a "name:digits" match that is
                // not at its very start. In that case the text after ":line " is converted to give
                // the line number used in the message.
                int StackLine = 0;

                if (Regex.IsMatch(lo_Exp.StackTrace, @"(\w+:(\d+))") == true)
                {
                    if (Regex.Match(lo_Exp.StackTrace, @"(\w+:(\d+))").Index > 0)
                    {
                        StackLine = Convert.ToInt32(lo_Exp.StackTrace.Substring(lo_Exp.StackTrace.IndexOf(":line", 0) + 6));
                    }
                }

                #region Common Exception Handling
                // The error message joins two stored messages with the exception text, the method
                // name and the extracted line number.
                loLdcommon.gcErrormessage = (Validations.getemessage(9558) + lo_Exp.Message + Environment.NewLine + Validations.getemessage(9605) + @System.Reflection.MethodBase.GetCurrentMethod().Name + @" : Line #  " + StackLine.ToString());
                // The log entry includes the last SQL text held in lcsqlcmd, which is empty or
                // null when the failure happened before any SQL was built.
                loLdcommon.WriteToErrorLog((System.Reflection.MethodBase.GetCurrentMethod().Name), lo_Exp.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, lcsqlcmd);

                // Streams already closed on the normal path are closed and disposed again here. A
                // repeated Close or Dispose on them does nothing.
                if ((StrWriter != null))
                {
                    StrWriter.Close();
                }
                if ((StrWriterOutput != null))
                {
                    StrWriterOutput.Close();
                }
                if ((SReader != null))
                {
                    SReader.Close();
                }
                if ((StrWriter != null))
                {
                    StrWriter.Dispose();
                }
                if ((StrWriterOutput != null))
                {
                    StrWriterOutput.Dispose();
                }
                if ((SReader != null))
                {
                    SReader.Dispose();
                }

                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                loTable = null;
                // null is the failure signal on every error path, and the details are left in
                // gcErrormessage.
                return loTable;
                #endregion
            }
            finally
            {
                // The finally block runs after every return inside the try and after the catch. It
                // disposes the adapter and the connection and sets gcConn to null, so a later call
                // on the same loLdcommon needs a new connection to be assigned.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }
        }
    }
}
