// Stand-in for the maker's Ldmasters library: the ISIN master read from the stand-in database.
using System.Data;

namespace Ldmasters
{
    public class ldclasslibrary
    {
        public DataTable getIsinmaster(int tnMode, int tnActive, string tcIsin, string tcField1, string tcField2, string tcBackend, int tnModule, Ldcommon.ldclasslibrary loLdcommon)
            => loLdcommon.Query("select * from isinmaster");
    }
}
