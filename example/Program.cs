// Loads a pay-in XML file (written with its inline schema) into the firm's pay-in table through SavePayinupload,
// for settlement 2024045 of exchange NSE, book type N.
// Usage: Example.exe <payin.xml> [source, default pay_in]
// The connection string and firm number come from the environment (DEMAT_CONNECTION, DEMAT_FIRM).
using System;
using Oracle.ManagedDataAccess.Client;

static class Program
{
    static int Main(string[] args)
    {
        var loLdcommon = new Ldcommon.ldclasslibrary
        {
            gcConn = new OracleConnection(Environment.GetEnvironmentVariable("DEMAT_CONNECTION")),
            gcFirmnumber = Environment.GetEnvironmentVariable("DEMAT_FIRM"),
            gcUserid = Environment.UserName,
        };
        loLdcommon.gcConn.Open();
        bool llResult = new DematInsertion.DematInsert().SavePayinupload(1, args.Length > 1 ? args[1] : "pay_in", loLdcommon, "", "NSE", "N", 2024045,
            "NSDL", DateTime.Today, args[0], "", 0, new LdAddon.ldclasslibrary(), DateTime.Today, DateTime.Today, "", 0);
        Console.WriteLine(llResult + ": " + loLdcommon.gcErrormessage);
        return llResult ? 0 : 1;
    }
}
