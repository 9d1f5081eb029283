// Stand-in for the maker's OracleErrortrap library: turns a database error into the caller's error message.
namespace OracleErrortrap
{
    public static class oraerror
    {
        public static void Oraclegenericerror(string tcMessage, Ldcommon.ldclasslibrary loLdcommon)
        {
            loLdcommon.gcErrormessage = "ER-" + tcMessage;
        }
    }
}
