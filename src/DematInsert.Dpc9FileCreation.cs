using Ldcommon;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Data;
namespace DematInsertion
{
    public partial class DematInsert : BLL.BllDisposable
    {
        /// <summary>
        /// Returns an empty string and sets tcdpc9file on success; returns null with gcErrormessage
        /// set on failure, leaving tcdpc9file empty.
        /// </summary>
        public string dpc9FileCreation(ldclasslibrary loLdcommon, string tcFilepath, string tcDpc9XmlFile, out string tcdpc9file)
        {
            StreamWriter s2 = null;
            tcdpc9file = string.Empty;
            try {
                string lcRootDirectory;
                DataTable lcDt;
                string dpc9file;
                lcDt = new DataTable();
                var with_1 = lcDt;
                // A DataTable cannot infer a schema, so the XML must carry one inline or this
                // throws.
                XmlReadMode lcXmlReadMode = with_1.ReadXml(tcDpc9XmlFile);
                lcRootDirectory = string.Empty;
                if (string.IsNullOrWhiteSpace(tcFilepath)) {
                    lcRootDirectory = Path.GetTempPath();
                 }
                 else {
                    lcRootDirectory = tcFilepath.Trim();
                }
                if (!loLdcommon.Createdirectory(lcRootDirectory)) {
                    loLdcommon.gcErrormessage = "Error in creating Directory at : ";
                    if (loLdcommon.gcConn.State == ConnectionState.Open) {
                        loLdcommon.gcConn.Close();
                    }
                    if (object.ReferenceEquals(lcDt, null) == false) {
                        lcDt.Rows.Clear();
                        lcDt.Dispose();
                    }
                    return null;
                }
                // StreamWriter overwrites, so a second run on the same day by the same user
                // replaces the earlier file.
                dpc9file = lcRootDirectory + @"\DPC9_" + DateTime.Now.ToString("yyMMdd") + "_" + loLdcommon.gcUserid.Trim() + ".iif";
                s2 = new StreamWriter(dpc9file);
                // An empty table still yields an empty file and success.
                for (int lnRowNumber = 0; lnRowNumber <= lcDt.Rows.Count - 1; lnRowNumber++)
                {
                    var with_2 = s2;
                    // Context must hold at least 16 characters, split into two 8-character fields;
                    // shorter text throws and the method returns null. A quantity of 5.0 is
                    // written as 5.
                    with_2.WriteLine((Convert.ToString(lcDt.Rows[lnRowNumber]["conawaycode"]) + "," + Convert.ToDateTime(lcDt.Rows[lnRowNumber]["trandate"]).ToString("yyyyMMdd") + ",") + Convert.ToString(Convert.ToInt32(lcDt.Rows[lnRowNumber]["sernum"])) + "," + Convert.ToString(lcDt.Rows[lnRowNumber]["context"]).Substring(0, 8) + "," + Convert.ToString(lcDt.Rows[lnRowNumber]["context"]).Substring(8, 8) + "," + Convert.ToString(Convert.ToDouble(lcDt.Rows[lnRowNumber]["quantity"]), System.Globalization.CultureInfo.InvariantCulture) + "," + Convert.ToString(lcDt.Rows[lnRowNumber]["task"]) + "," + Convert.ToString(Convert.ToInt32(lcDt.Rows[lnRowNumber]["lot"])));
                }
                if (object.ReferenceEquals(s2, null) == false) {
                    s2.Close();
                }
                // Nulling the writer tells the catch and finally that it is already closed.
                s2 = null;
                tcdpc9file = dpc9file;
                if (object.ReferenceEquals(lcDt, null) == false) {
                    lcDt.Rows.Clear();
                    lcDt.Dispose();
                }
                return "";
            }  catch (Exception ex) {
                long llStartline = 0;
                // The line number stays 0 when the stack trace has no line information.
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
                if (object.ReferenceEquals(s2, null) == false) {
                    s2.Close();
                }
                s2 = null;
                return null;
            } finally {
                if (object.ReferenceEquals(s2, null) == false) {
                    s2.Dispose();
                }
            }
        }
    }
}
