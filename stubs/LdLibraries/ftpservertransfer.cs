// Stand-in for the maker's ftpservertransfer library: the upload to the database server becomes a copy
// into the folder the database server reads files from (ldclasslibrary.gcOracledmpdir).
using System;
using System.IO;

namespace ftpservertransfer
{
    public static class WebRequestput
    {
        public static void Serverfileupload(string tcServer, string tcLocalfile, string tcServerfilename, Ldcommon.ldclasslibrary loLdcommon)
        {
            try
            {
                File.Copy(tcLocalfile, Path.Combine(loLdcommon.gcOracledmpdir, tcServerfilename), true);
                loLdcommon.gcErrormessage = "OK";
            }
            catch (Exception ex)
            {
                loLdcommon.gcErrormessage = "ER-" + ex.Message;
            }
        }
    }
}
