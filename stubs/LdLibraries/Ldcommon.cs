// Stand-in for the maker's Ldcommon library: the session state a caller fills in (connection, firm, user, year,
// branch rights) and the common helpers the library calls, reading the stand-in database through gcConn.
using System;
using System.Data;
using System.IO;
using Oracle.ManagedDataAccess.Client;

namespace Ldcommon
{
    public class ldclasslibrary
    {
        public OracleConnection gcConn;
        public OracleDataAdapter moDataadapter;
        public string gcErrormessage = string.Empty;
        public string gcFirmnumber;
        public string gcFinancialyear;
        public string gcUserid;
        public string gcLoginipaddress;
        public string gcOracledmpdir;
        public string gcBranchid;
        public string gcBranchcode;
        public int gnSubho;
        public int gnIndividuallogin;
        public int gnFamilyfilter;
        public int gnSubFamilyfilter;
        public int gnDealerfilter;
        public int gnCurDealerfilter;
        public int gnCrossdealerfilter;
        public int gnTeamleaderfilter;
        public int gnIntroducerfilter;
        public int gnRelationshipfilter;
        public string[] gaSubbranchho = new string[0];
        public string[] gaSubbranchcode = new string[0];

        public ldclasslibrary()
        {
            moDataadapter = new OracleDataAdapter(new OracleCommand());
        }

        public bool Createdirectory(string tcPath)
        {
            try
            {
                Directory.CreateDirectory(tcPath);
                return true;
            }
            catch (Exception ex)
            {
                gcErrormessage = "ER-" + ex.Message;
                return false;
            }
        }

        /// <summary>Appends the error to ldclasslibrary_error.log in the temp folder.</summary>
        public void WriteToErrorLog(string tcMethod, string tcStacktrace, string tcMessage, string tcFirmnumber, string tcUserid, string tcSql)
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "ldclasslibrary_error.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + tcFirmnumber + " | " + tcUserid + " | " + tcMethod + " | " + tcMessage
                + Environment.NewLine + tcSql + Environment.NewLine + tcStacktrace + Environment.NewLine);
        }

        public DataTable getsetupparameters(int tnMode, int tnActive) => Query("select * from setupparameters");

        /// <summary>The company list of an exchange and book type.</summary>
        public DataTable CompanyForExchange_Booktype(string tcExchangecode, string tcBooktypecode, int tnSettlement, string tcField, int tnMode, int tnActive, string tcOrder, int tnModule)
            => Query("select * from companylist where exchangecode = :exchangecode and booktypecode = :booktypecode", tcExchangecode, tcBooktypecode);

        /// <summary>Records an imported file's size and time; returns "OK " and the file's stamp (its last write time).</summary>
        public string setUserImportFilesstat(DateTime tdTransactiondate, string tcModule, string tcFilename, string tcExchangecode, string tcBooktypecode, int tnSettlement,
            int tnField1, int tnField2, long tnFilesize, DateTime tdLastwrite, int tnField3, int tnField4)
        {
            Command("insert into userimportfiles values (:transactiondate, :module, :filename, :exchangecode, :booktypecode, :settlement, :filesize, :lastwrite)",
                tdTransactiondate, tcModule, tcFilename, tcExchangecode, tcBooktypecode, tnSettlement, tnFilesize, tdLastwrite).ExecuteNonQuery();
            return "OK " + tdLastwrite.ToString("yyyyMMddHHmmss");
        }

        /// <summary>A command on gcConn with the values bound by position.</summary>
        private OracleCommand Command(string tcSql, params object[] taValues)
        {
            var loCommand = new OracleCommand(tcSql, gcConn);
            foreach (object loValue in taValues) loCommand.Parameters.Add(new OracleParameter("value", loValue));
            return loCommand;
        }

        /// <summary>Fills a table from gcConn, binding the values by position; sets gcErrormessage to "OK" or the error.</summary>
        internal DataTable Query(string tcSql, params object[] taValues)
        {
            try
            {
                var loTable = new DataTable();
                new OracleDataAdapter(Command(tcSql, taValues)).Fill(loTable);
                gcErrormessage = "OK";
                return loTable;
            }
            catch (Exception ex)
            {
                gcErrormessage = "ER-" + ex.Message;
                return null;
            }
        }
    }
}
