/*
 * Turns rows from an XML file into a comma-separated ".iif" file and reports where it was written.
 * The XML is read into a DataTable. The output goes to the given folder, or to the system temp
 * folder when none is given, and the folder is created through the shared ldclasslibrary object.
 * On success the method returns an empty string and sets the out parameter to the file path. On
 * any failure it returns null, leaves the message in gcErrormessage and closes the shared
 * connection if it is open.
 */
using Ldcommon;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Data;
namespace DematInsertion
{
    public partial class DematInsert : BLL.BllDisposable
    {
        public string dpc9FileCreation(ldclasslibrary loLdcommon, string tcFilepath, string tcDpc9XmlFile, out string tcdpc9file)
        {
            StreamWriter loSw = null;
            // The out path stays empty unless every row has been written, so callers can tell a
            // partial file from a finished one.
            tcdpc9file = string.Empty;
            try {
                string lcRootDirectory;
                DataTable loDt;
                string dpc9file;
                loDt = new DataTable();
                loDt.ReadXml(tcDpc9XmlFile);
                lcRootDirectory = string.Empty;
                if (string.IsNullOrWhiteSpace(tcFilepath)) {
                    lcRootDirectory = Path.GetTempPath();
                 }
                 else {
                    lcRootDirectory = tcFilepath.Trim();
                }
                // When the folder cannot be made, the DataTable is released here, because the
                // return skips the cleanup done at the end of the try block.
                if (!loLdcommon.Createdirectory(lcRootDirectory)) {
                    loLdcommon.gcErrormessage = "Error in creating Directory at : ";
                    if (loLdcommon.gcConn.State == ConnectionState.Open) {
                        loLdcommon.gcConn.Close();
                    }
                    if (loDt != null) {
                        loDt.Rows.Clear();
                        loDt.Dispose();
                    }
                    return null;
                }
                // The name holds today's date as yyMMdd and the trimmed user id, so a second run
                // by the same user on the same day overwrites the earlier file.
                dpc9file = lcRootDirectory + @"\DPC9_" + DateTime.Now.ToString("yyMMdd") + "_" + loLdcommon.gcUserid.Trim() + ".iif";
                loSw = new StreamWriter(dpc9file);
                for (int lnRowNumber = 0; lnRowNumber <= loDt.Rows.Count - 1; lnRowNumber++)
                {
                    // Each line has eight fields. The context value is split into its first 8 and
                    // next 8 characters, so a context shorter than 16 characters throws and the
                    // method returns null. Quantity uses the invariant culture, so 12.5 is written
                    // as "12.5" whatever the local settings.
                    loSw.WriteLine((Convert.ToString(loDt.Rows[lnRowNumber]["conawaycode"]) + "," + Convert.ToDateTime(loDt.Rows[lnRowNumber]["trandate"]).ToString("yyyyMMdd") + ",") + Convert.ToString(Convert.ToInt32(loDt.Rows[lnRowNumber]["sernum"])) + "," + Convert.ToString(loDt.Rows[lnRowNumber]["context"]).Substring(0, 8) + "," + Convert.ToString(loDt.Rows[lnRowNumber]["context"]).Substring(8, 8) + "," + Convert.ToString(Convert.ToDouble(loDt.Rows[lnRowNumber]["quantity"]), System.Globalization.CultureInfo.InvariantCulture) + "," + Convert.ToString(loDt.Rows[lnRowNumber]["task"]) + "," + Convert.ToString(Convert.ToInt32(loDt.Rows[lnRowNumber]["lot"])));
                }
                if (loSw != null) {
                    loSw.Close();
                }
                loSw = null;
                tcdpc9file = dpc9file;
                if (loDt != null) {
                    loDt.Rows.Clear();
                    loDt.Dispose();
                }
                return "";
            }  catch (Exception ex) {
                long llStartline = 0;
                // Takes the number after the first "line " in the stack trace. It stays 0 when the
                // trace has no line information.
                if (System.Text.RegularExpressions.Regex.IsMatch(ex.StackTrace, "line [0-9]")) {
                    if (System.Text.RegularExpressions.Regex.Match(ex.StackTrace, "line [0-9]").Index > 0) {
                        llStartline = Convert.ToInt64(System.Text.RegularExpressions.Regex.Match(ex.StackTrace.Substring(ex.StackTrace.IndexOf("line ", 0) + 5), "^[0-9]+").Value);
                    }
                }
                loLdcommon.gcErrormessage = "Error :" + ex.Message + Environment.NewLine + "Method Name :" + System.Reflection.MethodBase.GetCurrentMethod().Name + " Line No:" + llStartline.ToString();
                loLdcommon.WriteToErrorLog(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, "");
                if (loLdcommon.gcConn.State == ConnectionState.Open) {
                    loLdcommon.gcConn.Close();
                }
                if (loSw != null) {
                    loSw.Close();
                }
                loSw = null;
                return null;
            } finally {
                // On success the writer is already closed and set to null, so this only runs when
                // an exception was thrown.
                if (loSw != null) {
                    loSw.Dispose();
                }
            }
        }
    }
}
