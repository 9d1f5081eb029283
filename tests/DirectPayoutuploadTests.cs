/*
 * Tests the direct payout upload for NSE book type D, settlement 2024051. It builds a table of
 * payout rows from seeded cash settlement, demat settlement, pay-in/pay-out and DP account data.
 * It also records the imported file in userimportfilesstatus. The constructor seeds two client
 * executions: CL01 for 100 of scrip 1 and CL02 for 50 of scrip 2, each with a pool or beneficiary
 * entry. Dispose removes the NSE settlement row and clears every table in Settlementtables. The
 * Upload helper writes a placeholder payout.csv and calls the method with fixed arguments, varying
 * only settlement and format.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using DematInsertion;
using Xunit;

namespace Tests
{
    public class DirectPayoutuploadTests : IDisposable
    {
        /// <summary>
        /// Dispose deletes every row of these tables after each test.
        /// </summary>
        static readonly string[] Settlementtables = { "cashsettlement", "dematsettlement", "payinpayoutsettlement", "dpaccounts", "scripmaster", "userimportfiles", "userimportfilesstatus" };

        public DirectPayoutuploadTests()
        {
            Db.OpenSettlement("NSE", "D", 2024051);
            foreach (object[] execution in new[] { new object[] { "CL01", 100, "S1", 1, "3", "M1" }, new object[] { "CL02", 50, "S2", 2, "40", "M2" } })
            {
                // ODP.NET binds parameters by position by default, so each repeated :f and :d
                // takes the next value in order. The eight placeholders match the eight values
                // passed.
                Db.Execute("insert into cashsettlement values (:f, :f, :d, 2024051, 'N', :c, :q, -1, :s, 'SC', :r, '2', :d)",
                    Db.Firm, Db.Firm, new DateTime(2024, 3, 5), execution[0], execution[1], execution[2], execution[3], new DateTime(2024, 3, 5));
                Db.Execute("insert into dematsettlement values (:f, :b, :m, :s)", Db.Firm, execution[4], execution[5], execution[2]);
                // Builds one ISIN per scrip number; for example, scrip 1 gives INE001A01018.
                Db.Execute("insert into scripmaster values (:r, :i)", execution[3], "INE00" + execution[3] + "A01018");
            }
            // Pairs the first execution's "3"/M1 with pool entry P/POOLBP1, and the second's
            // "40"/M2 with beneficiary entry B/BENBP2. These values come back as BERAPIID, BERAPID
            // and BEN_CODE.
            Db.Execute("insert into payinpayoutsettlement values (:f, '3', 'M1', 'POOLBP1', 'P')", Db.Firm);
            Db.Execute("insert into payinpayoutsettlement values (:f, '40', 'M2', 'BENBP2', 'B')", Db.Firm);
            Db.Execute("insert into dpaccounts values (1, 'N', 1, 'IN300095', 'D1', 1, 'SBA1', 'ACCOUNT ONE', 'PAN1', 'FIRST', 'HO1', :d,"
                + " 'ADDR1', 'ADDR2', 'ADDR3', 'SECOND', 'THIRD', :d, 'PAN2', 'PAN3')", new DateTime(1980, 1, 2), new DateTime(1985, 6, 7));
        }

        public void Dispose()
        {
            Db.Execute("delete from sett_mst where ctrl_exc_cd = 'NSE'");
            Db.Delete(Settlementtables);
        }

        static DataTable Upload(TempFolder folder, Ldcommon.ldclasslibrary session, int settlement, int format)
        {
            File.WriteAllText(folder.File("payout.csv"), "payout");
            return new DematInsert().DirectPayoutupload(1, "cashsettlement", "", "dematsettlement", "payinpayoutsettlement", "excashsettlement", session, "",
                "payout.csv", "IMPORTDIR", new LdAddon.ldclasslibrary(), "NSE", "D", settlement, "dpaccounts", DateTime.Today, "nodeliverysettlement", "MC", 0, 1,
                "payout.csv", DateTime.Today, folder.Path + "\\", format, 0);
        }

        /// <summary>
        /// Renders each row as its chosen columns joined by "|", then sorts the results so
        /// assertions ignore row order. Convert.ToString turns DBNull into an empty string.
        /// </summary>
        static string[] Rows(DataTable table, params string[] columns) =>
            table.Rows.Cast<DataRow>().Select(row => string.Join("|", columns.Select(column => Convert.ToString(row[column])))).OrderBy(row => row).ToArray();

        [Theory]
        [InlineData(0, 8)]
        [InlineData(1, 81)]
        public void ReturnsTheSettlementsPayouts(int format, int operation)
        {
            using (var folder = new TempFolder())
            {
                Ldcommon.ldclasslibrary session = Db.Session();

                DataTable payouts = Upload(folder, session, 2024051, format);

                Assert.True(payouts != null, session.gcErrormessage);
                Assert.Equal("NO Errors Recordes = 4", session.gcErrormessage);
                // Each execution yields two rows. One has blank pool fields and BEN_CODE 0002; the
                // other carries its pool or beneficiary entry and that entry's code.
                Assert.Equal(new[]
                {
                    "CL01|INE001A01018|||100|0002|" + Db.Firm, "CL01|INE001A01018|P|POOLBP1|100|3|" + Db.Firm,
                    "CL02|INE002A01018|||50|0002|" + Db.Firm, "CL02|INE002A01018|B|BENBP2|50|40|" + Db.Firm,
                }, Rows(payouts, "ACCNO", "ISIN", "BERAPIID", "BERAPID", "QUANTITY", "BEN_CODE", "FIRMNUMBER"));
                Assert.All(payouts.Rows.Cast<DataRow>(), row => Assert.Equal(new DateTime(2024, 3, 5), row["TRANSDATE"]));
                // Only format 1 adds the DP account's PAN and name fields. The birth date of 2
                // January 1980 is expected as 01/02/1980, month first.
                if (format == 1)
                    Assert.Equal(new[] { "PAN1|FIRST|01/02/1980|PAN3" }, Rows(payouts, "PAN", "NAME1", "DOB1", "PAN3").Distinct());
                // Format 0 records operation type 8 and format 1 records 81. The stamp is the
                // upload file's last write time formatted as yyyyMMddHHmmss.
                Assert.Equal(new[] { Db.Firm + "|payout.csv|IMPORTDIR|" + operation + "|2024051|D|" + File.GetLastWriteTime(folder.File("payout.csv")).ToString("yyyyMMddHHmmss") },
                    Rows(Db.Query("select * from userimportfilesstatus"), "firmnumber", "filename", "filedirectory", "operationtype", "settlementno", "booktype", "filestamp"));
            }
        }

        [Fact]
        public void UnknownSettlementIsRefused()
        {
            using (var folder = new TempFolder())
            {
                Ldcommon.ldclasslibrary session = Db.Session();
                session.moDataadapter = null; // as an earlier call on the same session leaves it

                // Settlement 2024052 has no sett_mst row, so the upload returns null with error
                // message 1018.
                Assert.Null(Upload(folder, session, 2024052, 0));
                Assert.Equal(ErrorMessageDisplaying.ErrMsg(session, 1018), session.gcErrormessage);
            }
        }
    }
}
