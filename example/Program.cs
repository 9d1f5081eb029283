// Loads a pay-in XML file (written with its inline schema) into the firm's pay-in table through SavePayinupload.
// Usage: Example.exe <payin.xml> [source] [exchange] [booktype] [settlement]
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
        string Arg(int index, string fallback) => args.Length > index ? args[index] : fallback;
        bool llResult = new DematInsertion.DematInsert().SavePayinupload(1, Arg(1, "pay_in"), loLdcommon, "", Arg(2, "NSE"), Arg(3, "N"),
            int.Parse(Arg(4, "2024045")), "NSDL", DateTime.Today, args[0], "", 0, new LdAddon.ldclasslibrary(), DateTime.Today, DateTime.Today, "", 0);
        Console.WriteLine(llResult + ": " + loLdcommon.gcErrormessage);
        return llResult ? 0 : 1;
    }
}
