/*
 * Tests the NSE square-off conversion for settlement 2024051, book type R. It reads a shortage CSV
 * and matches it against seeded company list rows and holdings. It writes one tilde-separated line
 * per holding used and returns the shortages as a table. The constructor seeds the settlement, an
 * EOD exchange parameter with context CTX, two company list rows and four holdings; Dispose clears
 * those tables.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using DematInsertion;
using Xunit;

namespace Tests
{
    public class NseSquareoffconversionTests : IDisposable
    {
        public NseSquareoffconversionTests()
        {
            Db.OpenSettlement("NSE", "R", 2024051);
            Db.Execute("insert into exchangeparameter (exchangecode, operation, context) values ('NSE', 'EOD', 'CTX')");
            Db.Execute("insert into companylist (exchangecode, booktypecode, isin, cmid, coacode) values ('NSE', 'R', 'INE002A01018', '12345', 'IN300095')");
            Db.Execute("insert into companylist (exchangecode, booktypecode, isin, cmid, coacode) values ('NSE', 'R', 'INE009A01021', '0', 'IN300126')");
            // INE002A01018 gets holdings of 70 and 60; INE009A01021 gets holdings of 50 and 70.
            foreach (object[] holding in new[] { new object[] { "INE002A01018", 70 }, new object[] { "INE002A01018", 60 }, new object[] { "INE009A01021", 50 }, new object[] { "INE009A01021", 70 } })
                Db.Execute("insert into msajag.addongendemat values (4, :f, 'NSE', 'R', 2024051, 'H1', 'A1', :i, 'DEL', '11', :q)", Db.Firm, holding[0], holding[1]);
        }

        public void Dispose()
        {
            Db.Delete("sett_mst", "exchangeparameter", "companylist", "msajag.addongendemat");
        }

        static DataTable Convert(TempFolder folder, Ldcommon.ldclasslibrary session, string operation, out string output)
        {
            File.WriteAllLines(folder.File("squareoff.csv"), new[]
            {
                "isin,member,type,qty,open,exec,bal", "INE002A01018,12345,D,100,100,0,100", "INE009A01021,12345,D,50,50,0,50", "INE467B01029,Q,D,30,30,0,30", "",
            });
            return new DematInsert().NseSquareoffconversion(1, "NSE", "R", 2024051, session, folder.File("squareoff.csv"), new DateTime(2024, 3, 15), folder.Path, "", "",
                operation, new LdAddon.ldclasslibrary(), 0, out output, 1, 0);
        }

        [Fact]
        public void WritesOneLinePerHoldingUsed()
        {
            using (var folder = new TempFolder())
            {
                Ldcommon.ldclasslibrary session = Db.Session();

                DataTable shortages = Convert(folder, session, "INSERT", out string output);

                Assert.True(shortages != null, session.gcErrormessage);
                Assert.Equal("LP0522:Squareoff Holdings data converted for newer shortage policy. No of records processed for conversion 2", session.gcErrormessage);
                // Every output line carries the context CTX from the exchange parameter between
                // these stamps.
                const string stamps = "~CTX~2403159202500~2403159202500~";
                // The shortage of 100 for INE002A01018 is met as 60 + 40 across its two holdings,
                // and the 50 for INE009A01021 by one line. Each line has a running number after
                // the 240315 date prefix and the coacode from its ISIN's company list row.
                Assert.Equal(new[]
                {
                    "2403150010000~INE002A01018~12345~IN300095~AYYYY0000~~P~60~0~11" + stamps + "2403150010000~~9202500~2403159202500",
                    "2403150010001~INE002A01018~12345~IN300095~AYYYY0000~~P~40~0~11" + stamps + "2403150010001~~9202500~2403159202500",
                    "2403150010002~INE009A01021~12345~IN300126~AYYYY0000~~P~50~0~11" + stamps + "2403150010002~~9202500~2403159202500",
                }, File.ReadAllLines(output));
                // The returned open quantities are strings, one per counted input line.
                Assert.Equal(new object[] { "100", "50" }, shortages.Rows.Cast<DataRow>().Select(row => row["open_quantity"]));
            }
        }

        [Fact]
        public void OtherOperationIsRefused()
        {
            using (var folder = new TempFolder())
            {
                Ldcommon.ldclasslibrary session = Db.Session();

                // DELETE is refused with this message, and no table is returned.
                Assert.Null(Convert(folder, session, "DELETE", out string output));
                Assert.Equal("LD1016:Processid not Valid", session.gcErrormessage);
            }
        }
    }
}
