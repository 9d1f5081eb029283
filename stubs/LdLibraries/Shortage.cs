// Stand-in for the maker's Shortage library: pending short deliveries read from the stand-in database.
using System;
using System.Data;

namespace Shortage
{
    public class Shortdelivery : BLL.BllDisposable
    {
        public DataTable Shortagedeliveries(int tnMode, int tnActive, string tcFromdate, string tcField1, string tcField2, int tnModule, string tcCondition,
            string tcExchangecode, string tcBooktypecode, int tnSettlement, string tcConditionstring, string tcConditionhstring, string tcConditionhstring1,
            Ldcommon.ldclasslibrary loLdcommon, string tcConditiondstring, string tcField3, LdAddon.ldclasslibrary loLdAddon, string tcField4,
            string tcFirmnumber, string tcField5, DateTime tdTransactiondate)
        {
            throw new NotImplementedException();
        }
    }
}
