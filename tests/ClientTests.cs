/*
 * Checks DematInsert.getClientmasterdetails and getClientlisttable against the test database. The
 * holdings test expects NSDL holdings up to the given date, latest sequence first, followed by a
 * zero row, and gcConn released afterwards. The client list tests seed four accounts, one of
 * another firm, and show how the session's branch, sub-branch and dealer settings narrow the list,
 * and that a closed connection is refused.
 */
using System;
using System.Data;
using System.Linq;
using DematInsertion;
using Xunit;

namespace Tests
{
    public class GetClientmasterdetailsTests : IDisposable
    {
        public void Dispose()
        {
            Db.Delete("commondp.clientmaster", "nsdl_shares");
        }

        [Fact]
        public void ReturnsTheHoldingsUpToTheLedgerDateUnderThePlaceholder()
        {
            Db.Execute("insert into commondp.clientmaster values (:f, 1, 'NSE', 'CAPITAL', 'C001', 'INE002A01018', 'NSDL')", Db.Firm);
            // Three holdings dated 15 March, 31 March and 2 April 2024 with sequence 1, 2, 3 and
            // quantities 100, 50, 70; the 2 April row lies after the date passed below and is not
            // expected back.
            foreach (object[] holding in new[]
            {
                new object[] { new DateTime(2024, 3, 15), 1, 100 }, new object[] { new DateTime(2024, 3, 31, 0, 0, 0), 2, 50 }, new object[] { new DateTime(2024, 4, 2), 3, 70 },
            })
                Db.Execute("insert into nsdl_shares values (:f, 'C001', :d, :s, 'IN300123', '10000001', :q, '0', 'A SHAH', '', '')", Db.Firm, holding[0], holding[1], holding[2]);
            Ldcommon.ldclasslibrary session = Db.Session();

            DataTable holdings = new DematInsert().getClientmasterdetails("NSE", "C001", 1, session, "NSDL", new DateTime(2024, 3, 31), "C001");

            Assert.True(holdings != null, session.gcErrormessage);
            Assert.Equal("Successfully fetched  dataset of  - 3", session.gcErrormessage);
            // Rows come back as sequence 2, then 1, then a row with sequence and quantity 0, and
            // the message counts that row too, giving 3.
            Assert.Equal(new[] { "2", "1", "0" }, holdings.Rows.Cast<DataRow>().Select(row => Convert.ToString(row["DOCSEQ"])));
            Assert.Equal(new[] { "50", "100", "0" }, holdings.Rows.Cast<DataRow>().Select(row => Convert.ToString(row["QTY"])));
            // The request number joins the holding's DP id and client id: IN300123 and 10000001.
            Assert.Equal("IN30012310000001", holdings.Rows[0]["REQUEST_REQNO"]);
            Assert.Equal("A SHAH", holdings.Rows[0]["HLDR_NAME"]);
            Assert.Null(session.gcConn);
        }
    }

    public class GetClientlisttableTests : IDisposable
    {
        public GetClientlisttableTests()
        {
            // Values bind by position to firm, account, sub-branch, dealer and current dealer;
            // C004 sits in branch B1 under firm 999, and no test returns it.
            foreach (object[] account in new[]
            {
                new object[] { Db.Firm, "C001", "B1", "D1", "D1" }, new object[] { Db.Firm, "C002", "B2", "D2", null },
                new object[] { Db.Firm, "C003", "B3", "D1", null }, new object[] { "999", "C004", "B1", "D1", null },
            })
            {
                Db.Execute("insert into sysaccounts (firmnumber, accountnumber, subbranchcode, dealercode, curdealercode) values (:f, :a, :b, :d, :c)", account);
                Db.Execute("insert into client_master (firmnumber, custcode, clientname) values (:f, :a, :n)", account[0], account[1], "NAME " + account[1]);
            }
            // The dealer name table is called right and is quoted here; only D1 has a name.
            Db.Execute("insert into \"right\" values ('D1', 'DEALER ONE')");
        }

        public void Dispose()
        {
            Db.Delete("sysaccounts", "client_master", "\"right\"");
        }

        static string[] Accounts(DataTable clients) => clients.Rows.Cast<DataRow>().Select(row => (string)row["ACCOUNTNUMBER"]).ToArray();

        [Fact]
        public void HeadOfficeSeesTheFirmsClients()
        {
            Ldcommon.ldclasslibrary session = Db.Session();
            session.gcBranchid = "M";

            DataTable clients = new DematInsert().getClientlisttable(0, 1, "1", session, "");

            Assert.True(clients != null, session.gcErrormessage);
            Assert.Equal("No of rows fetched : 3", session.gcErrormessage);
            Assert.Equal(new[] { "C001", "C002", "C003" }, Accounts(clients));
            Assert.Equal("NAME C001", clients.Rows[0]["CLIENTNAME"]);
            // C001's dealer and current dealer are both D1, so both resolve to DEALER ONE; C002's
            // dealer D2 has no name row, so its DEALER is DBNull.
            Assert.Equal(new object[] { "DEALER ONE", "DEALER ONE" }, new[] { clients.Rows[0]["DEALER"], clients.Rows[0]["TEAMLEADER"] });
            Assert.Equal(DBNull.Value, clients.Rows[1]["DEALER"]);
        }

        [Fact]
        public void BranchLoginSeesItsBranchesClients()
        {
            Ldcommon.ldclasslibrary session = Db.Session();
            session.gcBranchid = "M01";
            session.gnSubho = 1;
            session.gaSubbranchho = new[] { "B1", "B2" };

            // Only the firm's accounts in sub-branches B1 and B2 come back.
            Assert.Equal(new[] { "C001", "C002" }, Accounts(new DematInsert().getClientlisttable(0, 1, "1", session, "")));
            // A sub-branch login without sub-branches sees no clients.
            session = Db.Session();
            session.gcBranchid = "M01";
            session.gnSubho = 1;
            Assert.Empty(Accounts(new DematInsert().getClientlisttable(0, 1, "1", session, "")));
        }

        [Fact]
        public void DealerFilterKeepsThatDealersClients()
        {
            Ldcommon.ldclasslibrary session = Db.Session();
            session.gcBranchid = "M01";
            session.gnSubho = 1;
            session.gaSubbranchho = new[] { "B1", "B2", "B3", "" };
            session.gnDealerfilter = 1;
            session.gaSubbranchcode = new[] { "D1" };

            // With the dealer filter on and D1 the only listed code, C002 (dealer D2) drops out
            // even though its branch B2 is listed.
            Assert.Equal(new[] { "C001", "C003" }, Accounts(new DematInsert().getClientlisttable(0, 1, "1", session, "")));
        }

        [Fact]
        public void ClosedConnectionIsRefused()
        {
            Ldcommon.ldclasslibrary session = Db.Session();
            session.gcConn.Close();

            Assert.Null(new DematInsert().getClientlisttable(0, 1, "1", session, ""));
            Assert.Equal("Database connection is not open.", session.gcErrormessage);
        }
    }
}
