/*
 * Builds a pipe-delimited text file from rows in an XML file, uploads it and has an Oracle stored
 * procedure load it. bentocliinsert first checks through loLdaddon.getBenmaster that the given
 * bend point code and id exist. It then writes two records for each qualifying XML row and hands
 * the finished file to CopyFiletoServer. CopyFiletoServer uploads the file under a random name and
 * runs the upload procedure inside a transaction on the shared connection loLdcommon.gcConn.
 * Failures come back as null or false, with the reason left in loLdcommon.gcErrormessage, and
 * bentocliinsert disposes that shared connection before it returns.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Microsoft.VisualBasic;
using BLL;
using Oracle.ManagedDataAccess.Client;

namespace DematInsertion
{
    public partial class DematInsert:BllDisposable
    {
        /// <summary>
        /// This function splits the data from benot to be written into the new Bentoclient format
        /// </summary>
        /// <param name="tcExchcode">Destination exchange code</param>
        /// <param name="tcBooktypecode">Destination booktype code</param>
        /// <param name="loLdcommon">common library instance</param>
        /// <param name="tcFilepath">Physical path where the file should be created</param>
        /// <param name="tcXmlFile">Path of the file in which the data is present to be inserted</param>
        /// <param name="tcBendpid">Bend point id</param>
        /// <param name="tcBendpcode">Bend point code</param>
        /// <param name="tnBenproductcode">Bento book to be used</param>
        /// <param name="tnDatasessionid">Session number</param>
        /// <param name="tcBackend">Back End</param>
       /// <param name="loLdaddon">addon library instance</param>
        public string bentocliinsert(string tcExchcode, string tcBooktypecode, Ldcommon.ldclasslibrary loLdcommon, string tcFilepath, string tcXmlFile,string tcBendpid,string tcBendpcode,int tnBenproductcode,int tnDatasessionid,string tcBackend,LdAddon.ldclasslibrary loLdaddon)
        {
            // Declared outside the try block so the catch handler can close the writer if an
            // exception occurs while the file is being written.
            System.IO.StreamWriter loSw = null;
            try
            {
               string lcErrormessage;
               DataTable loBenmaster=new DataTable();
               // The bend point code and id are passed as bound parameters for the :bendpcode and
               // :bendpid placeholders in the where clause; the call reports its outcome through
               // loLdcommon.gcErrormessage, not through the returned table.
               loBenmaster = loLdaddon.getBenmaster(1, tnDatasessionid, "%", " where bendpcode = :bendpcode and bendpid = :bendpid", "", tcBackend, loLdcommon, tcBendpcode, tcBendpid);
               // Expects gcErrormessage to hold at least two characters; a shorter message makes
               // Substring throw, which is then handled by the catch block.
               if(loLdcommon.gcErrormessage.Substring(0,2) != "OK")
               {
                    if(loSw != null)
                    {
                        loSw.Dispose();
                        loSw = null;
                    }
                    if(loBenmaster!=null)
                    {
                        loBenmaster.Rows.Clear();
                        loBenmaster.Dispose();
                        loBenmaster = null;
                    }
                    // Only closes the connection here; the finally block still disposes it and
                    // clears gcConn on this and every other return path.
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    return null;
                }
                // No rows means no master record matches this code and id pair, so nothing is
                // written.
                if(loBenmaster.Rows.Count==0)
                {
                    loLdcommon.gcErrormessage = "Empty Bend point id. Please check and try again.";
                   
                    if(loSw!=null)
                    {
                        loSw.Dispose();
                        loSw = null;
                    }
                    if(loBenmaster!=null)
                    {
                        loBenmaster.Rows.Clear();
                        loBenmaster.Dispose();
                        loBenmaster = null;
                    }
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    return null;

                }

                var loBentoclifile = new DataTable();
                // ReadXml needs the XML to carry or infer a schema with the columns read below
                // (custodianquantity, cdounits, trefnumber, tsubno, boslipno, tdate and so on); a
                // missing column throws when the loop reaches it.
                loBentoclifile.ReadXml(tcXmlFile);
               
                string lcStkinputpath;
                lcStkinputpath = string.Empty;
                // The raw tcFilepath is passed here; a false result stops the run with an error
                // message before any file is opened.
                if(!loLdcommon.Createdirectory(tcFilepath))
                {
                     loLdcommon.gcErrormessage = "ER - Problem in Creating STK File. Please check if the directory has been created on your end or check if the directory has access rights.";
                    if(loSw!=null)
                    {
                        loSw.Dispose();
                        loSw = null;
                    }
                    if(loBenmaster!=null)
                    {
                        loBenmaster.Rows.Clear();
                        loBenmaster.Dispose();
                        loBenmaster = null;
                    }
                    if(loBentoclifile!=null)
                    {
                        loBentoclifile.Rows.Clear();
                        loBentoclifile.Dispose();
                        loBentoclifile = null;
                    }
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    return null;

                }

                // A blank or whitespace-only path falls back to the user's temp folder, so the
                // file can still be written without a configured directory.
                if(tcFilepath.Trim() == "")
                {
                    lcStkinputpath = System.IO.Path.GetTempPath();
                }
                else
                {
                    lcStkinputpath = tcFilepath.Trim();
                }
               // This branch returns null without setting gcErrormessage and without closing the
               // connection itself, although the finally block still disposes it.
               if (!Directory.Exists(lcStkinputpath))
                {
                    if (!loLdcommon.Createdirectory((lcStkinputpath)))
                    {
                        if (loSw != null)
                        {
                            loSw.Dispose();
                            loSw = null;
                        }
                        if (loBenmaster != null)
                        {
                            loBenmaster.Rows.Clear();
                            loBenmaster.Dispose();
                            loBenmaster = null;
                        }
                        if (loBentoclifile != null)
                        {
                            loBentoclifile.Rows.Clear();
                            loBentoclifile.Dispose();
                            loBentoclifile = null;
                        }
                        return null;
                    }

                }

                string lcFullfilepath;
                string lcFilename = "InwardabsdtfromBenTo";
                string lcDpaccountid = string.Empty;
               
                // With exchange "NS", book type "CM" and user "U1", the name becomes
                // InwardabsdtfromBenToNS_CM_U1_ followed by the current date in yyyyMMdd form and
                // ".txt".
                lcFilename += tcExchcode.Trim() + "_" + tcBooktypecode.Trim() + "_" + loLdcommon.gcUserid.Trim() + "_" + System.DateTime.Now.ToString("yyyyMMdd") + ".txt"; 
                lcFullfilepath = lcStkinputpath + @"\" + lcFilename;
                // StreamWriter(path) creates the file or overwrites it, so a second run for the
                // same exchange, book type and user on the same day replaces the earlier file.
                loSw = new StreamWriter(lcFullfilepath);
                for (int iLoop = 0; iLoop <= loBentoclifile.Rows.Count - 1; iLoop++)
                {
                    // Rows are written only when custodianquantity is above zero and cdounits is
                    // zero; all other rows are skipped.
                    if (Convert.ToDouble(loBentoclifile.Rows[iLoop]["custodianquantity"]) > 0)
                    {
                        // Convert.ToInt16 throws OverflowException for values outside the Int16
                        // range, and that exception ends the whole run in the catch block.
                        if (Convert.ToInt16(loBentoclifile.Rows[iLoop]["cdounits"]) == 0)
                        {
                            // First record: exchange, book type, trefnumber, tsubno, tdate, then
                            // the bo fields, the quantity, demataccno and bopcreatedby. A
                            // 30-character-capped account id follows, then ISIN, tdate again, and
                            // a flag of "I" when bopcreatedby starts with "IN", otherwise "F". The
                            // line ends with borefno, borcvday, the product code, boseriesno and a
                            // trailing pipe.
                            loSw.WriteLine(tcExchcode+"|"+tcBooktypecode+"|"
                                +Convert.ToString(Convert.ToInt32(loBentoclifile.Rows[iLoop]["trefnumber"]))+"|"
                                +Convert.ToString(Convert.ToInt32(loBentoclifile.Rows[iLoop]["tsubno"]))+"|"
                                + Convert.ToDateTime(loBentoclifile.Rows[iLoop]["tdate"]).ToString("yyyyMMdd") + "|"
                                +Convert.ToString(loBentoclifile.Rows[iLoop]["bousrnam"])+"|"
                                +Convert.ToString(loBentoclifile.Rows[iLoop]["borcvday"])+"|"
                                +Convert.ToString(loBentoclifile.Rows[iLoop]["bordracc"])+"|"
                                +Convert.ToString(Convert.ToDouble(loBentoclifile.Rows[iLoop]["custodianquantity"]))+"|"
                                +Convert.ToString(loBentoclifile.Rows[iLoop]["demataccno"])+"|"
                                +Convert.ToString(loBentoclifile.Rows[iLoop]["bopcreatedby"])+"|"
                                +(lcDpaccountid.Trim().Length>=30?lcDpaccountid.Trim().Substring(0,30):lcDpaccountid)+"|" 
                                +Convert.ToString(loBentoclifile.Rows[iLoop]["isincode"])+"|"
                                +Convert.ToDateTime(loBentoclifile.Rows[iLoop]["tdate"]).ToString("yyyyMMdd") + "|"
                                +(Convert.ToString(loBentoclifile.Rows[iLoop]["bopcreatedby"]).StartsWith("IN")?"I":"F") + "|"
                                +Convert.ToString(loBentoclifile.Rows[iLoop]["borefno"])+"|"
                                +Convert.ToString(loBentoclifile.Rows[iLoop]["borcvday"])+"|"
                                +Convert.ToString(tnBenproductcode)+"|"+Convert.ToString(loBentoclifile.Rows[iLoop]["boseriesno"])
                                +"|");
                            // Second record for the same row: it uses the same layout but puts
                            // boslipno in place of tsubno, and tcBendpcode and tcBendpid in place
                            // of demataccno and bopcreatedby.
                            loSw.WriteLine(tcExchcode+"|"+tcBooktypecode+"|"
                                +Convert.ToString(Convert.ToInt32(loBentoclifile.Rows[iLoop]["trefnumber"]))+"|"
                                +Convert.ToString(Convert.ToInt32(loBentoclifile.Rows[iLoop]["boslipno"]))+"|"
                                +Convert.ToDateTime(loBentoclifile.Rows[iLoop]["tdate"]).ToString("yyyyMMdd")+"|"
                                +Convert.ToString(loBentoclifile.Rows[iLoop]["bousrnam"])+"|"
                                +Convert.ToString(loBentoclifile.Rows[iLoop]["borcvday"])+"|"
                                +Convert.ToString(loBentoclifile.Rows[iLoop]["bordracc"])+"|"
                                +Convert.ToString(Convert.ToDouble(loBentoclifile.Rows[iLoop]["custodianquantity"]))+"|"
                                + tcBendpcode+"|"+tcBendpid+"|"
                                +(lcDpaccountid.Trim().Length>=30?lcDpaccountid.Trim().Substring(0,30):lcDpaccountid)+"|" 
                                +Convert.ToString(loBentoclifile.Rows[iLoop]["isincode"])+"|"
                                +Convert.ToDateTime(loBentoclifile.Rows[iLoop]["tdate"]).ToString("yyyyMMdd") + "|"
                                +(Convert.ToString(loBentoclifile.Rows[iLoop]["bopcreatedby"]).StartsWith("IN")?"I":"F") + "|"
                                +Convert.ToString(loBentoclifile.Rows[iLoop]["borefno"])+"|"
                                +Convert.ToString(loBentoclifile.Rows[iLoop]["borcvday"])+"|"
                                +Convert.ToString(tnBenproductcode)+"|"+Convert.ToString(loBentoclifile.Rows[iLoop]["boseriesno"])
                                +"|");
                        }
                    }
                }

                // Closing flushes the buffered lines to disk, which must happen before the file is
                // uploaded.
                if(loSw != null)
                    loSw.Close();

                // Angle selection 0 and an empty table name mean CopyFiletoServer skips its
                // optional delete and only runs the upload procedure.
                if(!CopyFiletoServer(lcFullfilepath,loLdcommon,0,""))
                {
                    if(loSw!=null)
                    {
                        loSw.Dispose();
                        loSw = null;
                    }
                    if(loBenmaster!=null)
                    {
                        loBenmaster.Rows.Clear();
                        loBenmaster.Dispose();
                        loBenmaster = null;
                    }
                    if (loBentoclifile != null)
                    {
                        loBentoclifile.Rows.Clear();
                        loBentoclifile.Dispose();
                        loBentoclifile = null;
                    }
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    return null;
                }
                if(loSw!=null)
                {
                    loSw.Dispose();
                    loSw = null;
                }
                if(loBenmaster!=null)
                {
                    loBenmaster.Rows.Clear();
                    loBenmaster.Dispose();
                    loBenmaster = null;
                }
                if (loBentoclifile != null)
                {
                    loBentoclifile.Rows.Clear();
                    loBentoclifile.Dispose();
                    loBentoclifile = null;
                }
                // "OK" is returned only after the file is written, uploaded and loaded; every
                // failure path returns null.
                lcErrormessage = "OK";
                return lcErrormessage;
            }
            catch (Exception loErr)
            {
                int lnErrorLine = 0;
                if(System.Text.RegularExpressions.Regex.IsMatch(loErr.StackTrace,"\\.cs\\:line(.*)"))
                {
                    if(System.Text.RegularExpressions.Regex.Match(loErr.StackTrace,"\\.cs\\:line(.*)").Index>0)
                    {
                        lnErrorLine=Convert.ToInt32(System.Text.RegularExpressions.Regex.Match(loErr.StackTrace.Substring(loErr.StackTrace.IndexOf(".cs:line",0)+9),"^[0-9]+").Value);
                    }
                }
                // The message starts with "ER-" and ends with the method name and the parsed
                // number, so callers that test the first two characters for "OK" see a failure.
                loLdcommon.gcErrormessage = "ER-" + loErr.Message + System.Environment.NewLine + "Function:" +System.Reflection.MethodBase.GetCurrentMethod().Name+",Line No."+lnErrorLine.ToString();
                loLdcommon.WriteToErrorLog(System.Reflection.MethodBase.GetCurrentMethod().Name,loErr.StackTrace ,loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, "");
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();
                // Closing the writer here releases the file handle if the exception occurred while
                // lines were being written.
                if(loSw!=null)
                {
                    loSw.Close();
                }
                
                return null;
            }
            finally
            {
                // Runs after every return, including the early ones, so callers must supply a new
                // connection in gcConn before using loLdcommon for database work again.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }
        }
       
        /// <summary>
        /// Uploads a local file under a random server-side name and then calls
        /// bentostkinput_pkg.upload_stk in a transaction on loLdcommon.gcConn. When
        /// tnAngleselection is 1, it first deletes the firm's rows from the table named in
        /// tcBentopooldelete. It returns true with gcErrormessage set to "OK", or false after
        /// rolling back, closing the connection and logging the error.
        /// </summary>
        public bool CopyFiletoServer(string tcStkfilename,Ldcommon.ldclasslibrary loLdcommon,int tnAngleselection,string tcBentopooldelete)
        {
            OracleTransaction myTrans=null;
            try
            {
                string lcServerfilename;
                // A random name keeps uploads from separate runs from overwriting each other on
                // the server; the same name is passed to the procedure as pc_filename.
                lcServerfilename = System.IO.Path.GetRandomFileName() + ".txt";
                ftpservertransfer.WebRequestput.Serverfileupload("",tcStkfilename  ,lcServerfilename,loLdcommon);
                // The upload reports through gcErrormessage; on failure this returns before any
                // transaction is started, so there is nothing to roll back.
                if(loLdcommon.gcErrormessage.Substring(0,2) != "OK")
                   return false;

                // BeginTransaction needs gcConn to be open already; this method never opens it.
                myTrans = loLdcommon.gcConn.BeginTransaction();

                OracleCommand loDcmd = new OracleCommand();
                loDcmd.Connection = loLdcommon.gcConn;
                loDcmd.Transaction = myTrans;
                // The delete text is built by joining the caller's table expression with a filter
                // on booking.firmnumber, so that expression must provide a table or alias named
                // booking.
                if(tnAngleselection == 1)
                {
                    loDcmd.CommandType = CommandType.Text;
                    loDcmd.CommandText = "delete from " + tcBentopooldelete;

                    loDcmd.CommandText += " where booking.firmnumber = :a1";
                    loDcmd.Parameters.Clear();
                    loDcmd.Parameters.Add(":a1", loLdcommon.gcFirmnumber);
                    loDcmd.ExecuteNonQuery();
                    // Clearing the delete's :a1 parameter is needed because the same command
                    // object is reused for the stored procedure call, which must carry only the
                    // four parameters added below.
                    loDcmd.Parameters.Clear();
                   
                }

                loDcmd.CommandText = "bentostkinput_pkg.upload_stk";
                loDcmd.CommandType = CommandType.StoredProcedure;
                
                // Fixed Char sizes of 10, 9, 100 and 100 apply to firm, financial year, file name
                // and directory; values longer than these sizes may not reach the procedure
                // intact.
                OracleParameter par1 = new OracleParameter("pc_firm", OracleDbType.Char, 10);
                par1.Value = loLdcommon.gcFirmnumber;
                loDcmd.Parameters.Add(par1);

                OracleParameter par2 = new OracleParameter("pc_financialyear", OracleDbType.Char, 9);
                par2.Value = loLdcommon.gcFinancialyear;
                loDcmd.Parameters.Add(par2);
                
                OracleParameter par3 = new OracleParameter("pc_filename", OracleDbType.Char, 100);
                par3.Value = lcServerfilename;
                loDcmd.Parameters.Add(par3);

                OracleParameter par4 = new OracleParameter("pc_servername", OracleDbType.Char, 100);
                par4.Value = loLdcommon.gcOracledmpdir;
                loDcmd.Parameters.Add(par4);
               
                loDcmd.ExecuteNonQuery();
                // The commit covers both the optional delete and the procedure call, so either
                // both take effect or, on an exception, both are rolled back.
                myTrans.Commit();
                if(myTrans!=null)
                {
                    myTrans.Dispose();
                }
                myTrans=null;
                if(loDcmd!=null)
                {
                    loDcmd.Parameters.Clear();
                    loDcmd.Dispose();
                    loDcmd=null;
                }
                if(par1!=null)
                {
                    par1.Dispose();
                    par1=null;
                }
                if(par2!=null)
                {
                    par2.Dispose();
                    par2=null;
                }
                if(par3!=null)
                {
                    par3.Dispose();
                    par3=null;
                }
                if(par4!=null)
                {
                    par4.Dispose();
                    par4=null;
                }
                loLdcommon.gcErrormessage = "OK";
                return true;
            }
            catch (OracleException oraErr)
            {
                // Keeps the Oracle error code and message for the log's extra detail field.
                string lcErrmsgwin = "Error Code: " + oraErr.ErrorCode.ToString() + "\n" + "Message: " + oraErr.Message;
                // Rolls back only when a transaction was started and is still attached to a
                // connection; failures before BeginTransaction leave myTrans null.
                if(myTrans != null && myTrans.Connection != null)
                    myTrans.Rollback();
                if(loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();
                // The raw Oracle message is passed to the shared handler, and whatever
                // gcErrormessage then holds is what gets logged next.
                OracleErrortrap.oraerror.Oraclegenericerror(oraErr.Message,loLdcommon);
                loLdcommon.WriteToErrorLog("CopyFiletoServer", oraErr.StackTrace ,loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid + loLdcommon.gcLoginipaddress, lcErrmsgwin);
                return false;
            }
            catch(Exception loErr)
            {
                // Parses the number after ".cs:line" in the stack trace the same way as
                // bentocliinsert, so the message carries the method name and that number.
                int lnErrorLine=0;
                if(System.Text.RegularExpressions.Regex.IsMatch(loErr.StackTrace,"\\.cs\\:line(.*)"))
                {
                    if(System.Text.RegularExpressions.Regex.Match(loErr.StackTrace,"\\.cs\\:line(.*)").Index>0)
                    {
                        lnErrorLine=Convert.ToInt32(System.Text.RegularExpressions.Regex.Match(loErr.StackTrace.Substring(loErr.StackTrace.IndexOf(".cs:line",0)+9),"^[0-9]+").Value);
                    }
                }
                loLdcommon.gcErrormessage = "ER-" + loErr.Message + System.Environment.NewLine + "Function:" +System.Reflection.MethodBase.GetCurrentMethod().Name +",Line No." + lnErrorLine.ToString();

                // Rolls back before closing the connection, because a rollback needs the
                // transaction's connection still open.
                if(myTrans != null && myTrans.Connection != null)
                    myTrans.Rollback();
                if(loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();
                loLdcommon.WriteToErrorLog("CopyFiletoServer", loErr.StackTrace ,loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid + loLdcommon.gcLoginipaddress, "");
                return false;
            }
        }

    }

}
