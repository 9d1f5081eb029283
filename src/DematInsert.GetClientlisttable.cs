/*
 * Builds and runs an Oracle query that lists client accounts with their client master details,
 * broker names and branch names, and returns the rows as a DataTable. getClientlisttable first
 * checks the connection and process bitness. It then builds a branch restriction and a hierarchy
 * filter from fields on the loLdcommon object, appends the caller's filter and an order by, and
 * fills the table through an adapter stored on that same object. Values taken from loLdcommon
 * reach the SQL through AddBindValue, which adds a numbered parameter to a shared list and returns
 * its placeholder. The finally block disposes the shared adapter and connection and sets both
 * fields to null, so loLdcommon needs a fresh connection before the next call.
 */
using BLL;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Resources;

namespace DematInsertion
{
    public partial class DematInsert : BLL.BllDisposable
    {

        /// <summary>
        /// Returns the filled table, or null when the connection is not open, when a 32-bit process
        /// runs on a 64-bit OS, or when any step throws; the reason goes to gcErrormessage. Because
        /// the early returns sit inside the try, the finally block disposes the connection on those
        /// paths too.
        /// </summary>
        public System.Data.DataTable getClientlisttable(int tnAngleselection, int tnDatasessionid, string tcOrdercriteria, Ldcommon.ldclasslibrary loLdcommon, string tcMainfilter)
        {

            // Declared outside the try so the catch block can log whatever query text had been
            // built before the failure.
            string lcStrQry = String.Empty;
            try
            {
                if (loLdcommon.gcConn.State != System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcErrormessage = "Database connection is not open.";
                    return null;
                }
                if (System.Environment.Is64BitOperatingSystem && !System.Environment.Is64BitProcess)
                {
                    loLdcommon.gcErrormessage = "The application must run as a 64-bit process.";
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }
                System.Data.DataTable tlDetails = new System.Data.DataTable();
                // Collects every bind parameter in the order AddBindValue creates them, so they
                // are named b0, b1, b2 and so on across the branch part, the filter part and the
                // firm condition.
                List<OracleParameter> laParams = new List<OracleParameter>();
                string strbranch = "";
                String lcStrFilter = "";
                int i = 0;

                // A branch restriction is added only when gcBranchid starts with "M" and is not
                // exactly "M"; otherwise strbranch stays empty. An empty gcBranchid makes
                // Substring throw, which the catch turns into a null result.
                if (loLdcommon.gcBranchid.Substring(0, 1) == "M")
                {
                    if (loLdcommon.gcBranchid != "M")
                    {
                        // With gnSubho set, the user's sub-branch list decides access; otherwise
                        // only the single gcBranchcode is allowed.
                        if (loLdcommon.gnSubho == 1)
                        {
                            i = 0;
                            // Up to 75 sub-branches, or any count for an individual login, are
                            // listed inline as bind values; a longer list is replaced by a
                            // subquery on branchdetail.
                            if (loLdcommon.gaSubbranchho.Length <= 75 || loLdcommon.gnIndividuallogin == 1)
                            {
                                strbranch = "and sysaccounts.subbranchcode in (";
                                i = 0;
                                // Reads entries until the end of the array or until the next entry
                                // is blank after trimming. For example, with ["A","B"," ","C"] and
                                // no earlier parameters, A and B become :b0 and :b1 and the loop
                                // stops, so C is never used.
                                for (; i <= loLdcommon.gaSubbranchho.Length - 1; i++)
                                {
                                    // Each entry is followed by a comma, and the closing literal
                                    // after the loop makes that trailing comma valid SQL.
                                    strbranch = strbranch + " " + AddBindValue(laParams, loLdcommon.gaSubbranchho[i]) + ",";
                                    if (i + 1 <= loLdcommon.gaSubbranchho.Length - 1 && loLdcommon.gaSubbranchho[i + 1].Trim() != String.Empty)
                                    {
                                        strbranch = strbranch + " ";
                                    }
                                    else
                                    {
                                        // Stops at the last usable entry; entries after a blank
                                        // one are ignored.
                                        break;
                                    }
                                }
                                // The list is closed once, after its last entry or when it has none.
                                strbranch = strbranch + " 'XXXXXXXXX')";
                                //For the filteration for Family filter
                                if (loLdcommon.gnFamilyfilter == 1 || loLdcommon.gnSubFamilyfilter == 1 || loLdcommon.gnDealerfilter == 1 || loLdcommon.gnTeamleaderfilter == 1 || loLdcommon.gnIntroducerfilter == 1 || loLdcommon.gnRelationshipfilter == 1 || loLdcommon.gnCurDealerfilter == 1 || loLdcommon.gnCrossdealerfilter == 1)
                                {
                                    i = 0;
                                    // Starts an always-false group so each hierarchy code can be
                                    // appended as another "or" term. The group's closing
                                    // parenthesis is added when the loop reaches its last usable
                                    // entry.
                                    lcStrFilter = lcStrFilter + "and (1 = 0";
                                    i = 0;
                                    for (; i <= loLdcommon.gaSubbranchcode.Length - 1; i++)
                                    {
                                        // Only the first flag set, in this order, picks the
                                        // column, even if several flags are set. The final else is
                                        // reached only through the relationship manager flag,
                                        // since the enclosing condition needs one of the eight
                                        // flags.
                                        if (loLdcommon.gnFamilyfilter == 1)
                                        {
                                            lcStrFilter = lcStrFilter + " or upper(sysaccounts.Family1) =" + AddBindValue(laParams, loLdcommon.gaSubbranchcode[i]);
                                        }
                                        else if (loLdcommon.gnSubFamilyfilter == 1)
                                        {
                                            lcStrFilter = lcStrFilter + " or upper(sysaccounts.Family2) =" + AddBindValue(laParams, loLdcommon.gaSubbranchcode[i]);
                                        }
                                        else if (loLdcommon.gnDealerfilter == 1)
                                        {
                                            lcStrFilter = lcStrFilter + " or upper(sysaccounts.dealercode) =" + AddBindValue(laParams, loLdcommon.gaSubbranchcode[i]);
                                        }
                                        else if (loLdcommon.gnCurDealerfilter == 1)
                                        {
                                            lcStrFilter = lcStrFilter + " or upper(sysaccounts.curdealercode) =" + AddBindValue(laParams, loLdcommon.gaSubbranchcode[i]);
                                        }
                                        else if (loLdcommon.gnCrossdealerfilter == 1)
                                        {
                                            // Cross-dealer matches a code against either dealer
                                            // column, so it adds two parameters for the same
                                            // value. With three parameters already in the list,
                                            // code D1 gives " or upper(sysaccounts.dealercode)
                                            // =:b3 or upper(sysaccounts.curdealercode) =:b4".
                                            lcStrFilter = lcStrFilter + " or upper(sysaccounts.dealercode) =" + AddBindValue(laParams, loLdcommon.gaSubbranchcode[i]) + " or upper(sysaccounts.curdealercode) =" + AddBindValue(laParams, loLdcommon.gaSubbranchcode[i]);
                                        }
                                        else if (loLdcommon.gnTeamleaderfilter == 1)
                                        {
                                            lcStrFilter = lcStrFilter + " or upper(sysaccounts.Teamleadercode) =" + AddBindValue(laParams, loLdcommon.gaSubbranchcode[i]);
                                        }
                                        else if (loLdcommon.gnIntroducerfilter == 1)
                                        {
                                            lcStrFilter = lcStrFilter + " or upper(sysaccounts.Introducercode) =" + AddBindValue(laParams, loLdcommon.gaSubbranchcode[i]);
                                        }
                                        else
                                        {
                                            lcStrFilter = lcStrFilter + " or upper(sysaccounts.relationshipmanager) =" + AddBindValue(laParams, loLdcommon.gaSubbranchcode[i]);
                                        }
                                        // Uses the same blank-entry stop rule as the sub-branch
                                        // list above; the else branch closes the group opened with
                                        // "1 = 0".
                                        if (i + 1 <= loLdcommon.gaSubbranchcode.Length - 1 && loLdcommon.gaSubbranchcode[i + 1].Trim() != String.Empty)
                                        {
                                            lcStrFilter = lcStrFilter + " ";
                                        }
                                        else
                                        {
                                            lcStrFilter = lcStrFilter + ")";
                                            break;
                                        }
                                    }
                                }


                            }
                            else
                            {
                                // The subquery takes the allowed branch codes from branchdetail
                                // rows for this firm and user where Cmd_def is not null. This
                                // keeps the statement short however many sub-branches the user
                                // has.
                                strbranch = "and trim(sysaccounts.subbranchcode) in(select trim(substr(BRANCHCODE, 1)) BRANCHCODE from branchdetail";
                                strbranch = strbranch + " where  firmnumber =" + AddBindValue(laParams, loLdcommon.gcFirmnumber) + " and UserID = " + AddBindValue(laParams, loLdcommon.gcUserid);
                                strbranch = strbranch + " and Cmd_def is not null)";
                            }
                        }
                        else
                        {
                            // A user who is not a sub head office sees only accounts of their own
                            // branch code.
                            strbranch = strbranch + "and sysaccounts.subbranchcode  =" + AddBindValue(laParams, loLdcommon.gcBranchcode);
                        }
                    }
                }
                // The joins are left joins, but the where clause added below tests
                // client_master.firmnumber, so only accounts with a matching client_master row are
                // returned. Dealer, team leader and introducer codes prefer the sysaccounts value
                // and fall back to client_master when it is null. The name columns hold the joined
                // broker name when the code is present and null otherwise.
                lcStrQry = "select sysaccounts.accountnumber," +
                       " sysaccounts.subbranchcode," +
                       " sysaccounts.bhtotamt1," +
                       " sysaccounts.bhtotamt2," +
                       " sysaccounts.bhsmicurbookvalue," +
                       " sysaccounts.deviationtotamt1," +
                       " sysaccounts.deviationtotamt2," +
                       " sysaccounts.deviationtotamt3," +
                       " sysaccounts.deviationtotamt4," +
                       " nvl(sysaccounts.prvyearcumcnfqty,0)prvyearcumcnfqty," +
                       " nvl(sysaccounts.cumcnfqty,0)cumcnfqty," +
                       " nvl(sysaccounts.curyearcumcnfqty,0)curyearcumcnfqty," +
                       " nvl(prvyearcumpldgqty,0)prvyearcumpldgqty," +
                       " nvl(curyearcumpldgqty,0)curyearcumpldgqty," +
                       " nvl(curqtr1pldgqty,0)curqtr1pldgqty,nvl(curqtr2pldgqty,0)curqtr2pldgqty," +
                       " nvl(curqtr3pldgqty,0)curqtr3pldgqty,nvl(curqtr4pldgqty,0)curqtr4pldgqty," +
                       " trim(client_master.clientname) clientname," +
                       " trim(client_master.t_isactive) t_isactive," +
                       " trim(client_master.f_isactive) f_isactive," +
                       " client_master.drnumber," +
                       " client_master.mobile," +
                       " client_master.email," +
                       " client_master.dob," +
                       " client_master.pangirnumber," +
                       " client_master.dematacnumber," +
                       " case when sysaccounts.DealerCode is null then client_master.sharebrokercode else sysaccounts.DealerCode end as  sharebrokercode," +
                       " case when sysaccounts.curdealercode is null then client_master.cursharebrokercode else sysaccounts.curdealercode end as cursharebrokercode," +
                       " client_master.fthname," +
                       " client_master.mthname," +
                       " client_master.clienttype," +
                       " client_master.settdealercode," +
                       " client_master.delegatecode," +
                       " client_master.bloodgrp," +
                       " client_master.nomineeregno," +
                       " client_master.gstatecode," +
                       " client_master.gcity," +
                       " client_master.gpincode," +
                       " case when sysaccounts.Teamleadercode is null then client_master.teamleadercode else sysaccounts.Teamleadercode end as  teamleadercode," +
                       " case when sysaccounts.Introducercode is null then client_master.introducercode else sysaccounts.Introducercode end as  introducercode," +
                       " client_master.blindflag," +
                       " sysaccounts.exchangecode," +
                       " sysaccounts.settdate," +
                       " sysaccounts.accounttype2," +
                       " sysaccounts.deacflag," +
                       " sysaccounts.dpid," +
                       " sysaccounts.accountname," +
                       " sysaccounts.h_name," +
                       " sysaccounts.email1," +
                       " sysaccounts.email2," +
                       " sysaccounts.mobile," +
                       " sysaccounts.address1," +
                       " sysaccounts.address2," +
                       " sysaccounts.address3," +
                       " sysaccounts.pincode," +
                       " sysaccounts.statecode," +
                       " sysaccounts.city," +
                       " sysaccounts.introducercode," +
                       " sysaccounts.deviationflag," +
                       " sysaccounts.accountstatus1," +
                       " sysaccounts.accountstatus2," +
                       " sysaccounts.trDate," +
                       " sysaccounts.trfrom," +
                       " sysaccounts.trnumber," +
                       " sysaccounts.trtype," +
                       " settbranch1.branchname TRSETTINGBRANCH, " +
                       " settbranch.branchname SETTINGBRANCH ," +
                       " case when sysaccounts.curdealercode is not null then curright.sharebrokername else sysaccounts.curdealercode end  as  dealer," +
                       " case when sysaccounts.dealercode is not null then right.sharebrokername else sysaccounts.DealerCode end  as  teamleader," +
                       " case when sysaccounts.Teamleadercode is not null then right1.sharebrokername else sysaccounts.Teamleadercode end as  introducer," +
                       " settb.branchname CLIENTSETTINGBRANCH," +
                       " settb1.branchname CLIENTDEALER," +
                       " settb2.branchname CLIENTTEAMLEDER," +
                       " settb3.branchname CLIENTINTRODUCER, " +
                       " case when sysaccounts.Introducercode is not null then relman.sharebrokername else sysaccounts.Introducercode end  as relshipmnger1," +
                       " case when sysaccounts.curdealercode is null then null else right.sharebrokername end  as teamleader1, " +
                       " case when sysaccounts.curdealercode is null then null else right1.sharebrokername end  as introducer1 " +
                       " from sysaccounts  left outer join client_master on trim(sysaccounts.accountnumber) = trim(client_master.custcode) and sysaccounts.firmnumber=client_master.firmnumber" +
                       " left join client_brok_details on client_master.FirmNumber=client_brok_details.FirmNumber and client_master.CustCode=client_brok_details.Party_Code" +
                       " left join right on sysaccounts.DealerCode= right.sharebrokercode" +
                       " left join right1 on sysaccounts.Teamleadercode=right1.sharebrokercode" +
                       " left join right relman on sysaccounts.Introducercode=relman.sharebrokercode" +
                       " left join right curright on sysaccounts.curdealercode=curright.sharebrokercode" +
                       "" +
                       " left join mis.branchdetail settbranch1 on sysaccounts.exchangecode=settbranch1.branchcode" +
                       " left join mis.branchdetail settbranch on sysaccounts.nsecmcode=settbranch.branchcode" +
                       " left join mis.branchdetail settb on client_master.branchcode=settb.branchcode" +
                       " left join mis.branchdetail settb1 on client_master.dealercode=settb1.branchcode" +
                       " left join mis.branchdetail settb2 on client_master.teamleadercode=settb2.branchcode" +
                       " left join mis.branchdetail settb3 on client_master.introducercode=settb3.branchcode";
                // The firm condition is bound after the branch and filter parameters, so its
                // placeholder number depends on how many entries were used above.
                lcStrQry = lcStrQry + " where client_master.firmnumber=" + AddBindValue(laParams, loLdcommon.gcFirmnumber);
                lcStrQry = lcStrQry + " " + strbranch;
                lcStrQry = lcStrQry + lcStrFilter;
                // The caller's filter is appended verbatim with no separating space, so it must be
                // empty or begin with a space and a connective such as " and". No parameters are
                // added for it.
                lcStrQry = lcStrQry + tcMainfilter;
                lcStrQry = lcStrQry + " ";
                // "0" sorts by client name and "2" by demat account number; any other value, null
                // included, sorts by account number.
                if (tcOrdercriteria == "0")
                {
                    lcStrQry = lcStrQry + " order by trim(client_master.clientname)";
                }
                else if (tcOrdercriteria == "2")
                {
                    lcStrQry = lcStrQry + " order by client_master.dematacnumber";
                }
                else
                {
                    lcStrQry = lcStrQry + " order by trim(sysaccounts.accountnumber)";
                }
                loLdcommon.moDataadapter = new Oracle.ManagedDataAccess.Client.OracleDataAdapter(lcStrQry, loLdcommon.gcConn);
                // Parameters are matched to placeholders by their bN names rather than by
                // position.
                loLdcommon.moDataadapter.SelectCommand.BindByName = true;
                // The parameter list is handed over whole, after the statement text is final, so
                // every placeholder built above has its parameter.
                loLdcommon.moDataadapter.SelectCommand.Parameters.AddRange(laParams.ToArray());
                loLdcommon.moDataadapter.Fill(tlDetails);
                // On success gcErrormessage holds a row count rather than an error, so callers
                // must tell success from failure by the null return.
                loLdcommon.gcErrormessage = "No of rows fetched : " + tlDetails.Rows.Count.ToString();

                // Closes the connection before returning; the finally block then disposes it and
                // clears the field.
                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return tlDetails;


            }
            catch (Exception ex)
            {
                // Stays 0 unless the stack trace contains "linenumber:" after its first character,
                // in which case the digits right after that marker become the reported line.
                int lnErrorLine = 0;
                if (Regex.IsMatch(ex.StackTrace, "\\blinenumber:"))
                {
                    if (Regex.Match(ex.StackTrace, "\\blinenumber:").Index > 0)
                    {
                        lnErrorLine = Convert.ToInt32(Regex.Match(ex.StackTrace.Substring(ex.StackTrace.IndexOf("linenumber:", 0) + 11), "^[0-9]+").Value);
                    }
                }
                // The message combines the exception text, this method's name and the extracted
                // number. It is both stored for the caller and passed to the error log below.
                loLdcommon.gcErrormessage = "Error in loading table. " + ex.Message + Environment.NewLine + "Error in Class:" + MethodBase.GetCurrentMethod().Name + "Line Number:" + lnErrorLine.ToString();
                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                // Logs the method name, stack trace, message, firm number, the user id joined to
                // the login IP address, and the query text built so far, which may be partial.
                loLdcommon.WriteToErrorLog("Error in Class:" + MethodBase.GetCurrentMethod().Name, ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid + loLdcommon.gcLoginipaddress, (lcStrQry));
                return null;
            }
            finally
            {
                // Runs on every exit path, including the early null returns. The adapter and
                // connection fields are cleared, so any later use of loLdcommon needs a new
                // connection assigned first.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn?.Dispose();
                loLdcommon.gcConn = null;
            }

        }

        /// <summary>
        /// Names each parameter "b" plus the list's current count, so the names stay unique as long
        /// as only this method adds to the list. A null value is sent as DBNull.Value. For example,
        /// a list holding two parameters gets "b2" and the caller receives ":b2" to place in the
        /// SQL.
        /// </summary>
        private static string AddBindValue(List<OracleParameter> toParams, string tcValue)
        {
            string lcName = "b" + toParams.Count.ToString();
            toParams.Add(new OracleParameter(lcName, (object)tcValue ?? DBNull.Value));
            return ":" + lcName;
        }


    }
}
