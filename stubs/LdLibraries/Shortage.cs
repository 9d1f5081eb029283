// Stand-in for the maker's Shortage library: the pending short deliveries of a settlement, read from the stand-in
// shortage table with the caller's condition texts.
using System;
using System.Data;

namespace Shortage
{
    public class Shortdelivery : BLL.BllDisposable
    {
        /// <summary>The shortages of the exchange, book type and settlement that tcCondition keeps, for the clients that the
        /// client-account selections (tcConditionhstring on Client_accounts, tcConditionhstring1 on DCLIENT_ACCOUNTS) give.</summary>
        public DataTable Shortagedeliveries(int tnMode, int tnActive, string tcFromdate, string tcField1, string tcField2, int tnModule, string tcCondition,
            string tcExchangecode, string tcBooktypecode, int tnSettlement, string tcConditionstring, string tcConditionhstring, string tcConditionhstring1,
            Ldcommon.ldclasslibrary loLdcommon, string tcConditiondstring, string tcField3, LdAddon.ldclasslibrary loLdAddon, string tcField4,
            string tcFirmnumber, string tcField5, DateTime tdTransactiondate)
            => loLdcommon.Query("select * from shortagedetails where exchange_code = :exchange and book_type = :booktype and sett_number = :settlement"
                + tcCondition + " And ((Branch_code, Cl_accno) In (" + tcConditionhstring + " Or (Branch_code, Cl_accno) In (" + tcConditionhstring1 + ")",
                tcExchangecode, tcBooktypecode, tnSettlement);
    }
}
