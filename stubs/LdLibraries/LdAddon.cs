// Stand-in for the maker's LdAddon library: master lookups (settlements, exchange parameters, ben master,
// company list) read from the stand-in database.
using System;
using System.Data;

namespace LdAddon
{
    public class ldclasslibrary : BLL.BllDisposable
    {
        /// <summary>The settlements of an exchange and book type that cover the date: the given one, or with 0 the open ones.</summary>
        public DataTable getSettlementmaster(int tnDatasessionid, int tnModule, string tcExchangecode, string tcBooktypecode, int tnSettlement, DateTime tdDate, Ldcommon.ldclasslibrary loLdcommon)
            => loLdcommon.Query("select * from sett_mst where ctrl_exc_cd = :exchange and ctrl_cbook_type = :booktype"
                + " and (sett_no = :settlement or :settlement = 0 and sett_status = 'N') and trunc(:on_date) between trunc(start_date) and trunc(end_date)",
                tcExchangecode, tcBooktypecode, tnSettlement, tnSettlement, tdDate);

        /// <summary>The parameters of an exchange for an operation (the sub-operation when no operation is given).</summary>
        public DataTable getExchangeparameter(int tnMode, int tnActive, string tcField1, string tcField2, string tcParametertype, string tcOperation, string tcExchangecode, string tcSuboperation, Ldcommon.ldclasslibrary loLdcommon)
            => loLdcommon.Query("select * from exchangeparameter where exchangecode = :exchange and operation = :operation",
                tcExchangecode, string.IsNullOrEmpty(tcOperation) ? tcSuboperation : tcOperation);

        /// <summary>The ben master rows that the caller's where-clause selects, its values bound by position.</summary>
        public DataTable getBenmaster(int tnMode, int tnDatasessionid, string tcField, string tcWhere, string tcOrder, string tcBackend, Ldcommon.ldclasslibrary loLdcommon, params object[] taValues)
            => loLdcommon.Query("select * from benmaster " + tcWhere, taValues);

        public DataTable getcompanylisttable(int tnMode, int tnActive, string tcField, string tcKey, string tcWhere, string tcOrder, Ldcommon.ldclasslibrary loLdcommon)
            => loLdcommon.Query("select * from companylist");
    }
}
