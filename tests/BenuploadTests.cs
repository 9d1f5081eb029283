/*
 * Checks DematInsert.Benupload: a three-line comma-separated slip file is written into the folder
 * named by DEMAT_UPLOAD_DIR and uploaded for exchange NSE, book type N, with settlement 2024123
 * opened before each test. The tests cover the returned slips and committed rows, the pay-in flag
 * of Excel uploads, a trade date with no slips, and a missing file.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using DematInsertion;
using Xunit;

namespace Tests
{
    public class BenuploadTests : IDisposable
    {
        readonly string folder = Environment.GetEnvironmentVariable("DEMAT_UPLOAD_DIR");
        /// <summary>
        /// A new name per instance keeps the tests' files apart; Dispose deletes the file along
        /// with the settlement and slip rows.
        /// </summary>
        readonly string file = "slips" + Guid.NewGuid().ToString("N") + ".txt";

        public BenuploadTests()
        {
            Db.OpenSettlement("NSE", "N", 2024123);
        }

        public void Dispose()
        {
            Db.Execute("delete from sett_mst where ctrl_exc_cd = 'NSE'");
            Db.Execute("delete from slipsthandler_hsh");
            File.Delete(Path.Combine(folder, file));
        }

        DataTable Upload(string source, DateTime tradedate, out Ldcommon.ldclasslibrary session)
        {
            // Line n holds slip 1000+n, ISIN INE00nA01018 and quantity n*100; n=2 gives slip 1002,
            // INE002A01018, 200.
            File.WriteAllLines(Path.Combine(folder, file), Enumerable.Range(1, 3).Select(n =>
                $"U{n},{1000 + n},INE00{n}A01018,50032{n},{n * 100},{tradedate:yyyy-MM-dd},IN300095,NSDL,P{n},BEN{n}"));
            session = Db.Session();
            return new DematInsert().Benupload(1, "NSE", "N", source, session, "", 0, file, folder, new LdAddon.ldclasslibrary(), file);
        }

        [Fact]
        public void ReturnsAndCommitsThePendingSlips()
        {
            Db.OpenSettlement("NSE", "N", 2024121, -8);
            DataTable slips = Upload("KARVY", DateTime.Today, out Ldcommon.ldclasslibrary session);

            Assert.True(slips != null, session.gcErrormessage);
            // The message carries the slip count, 3 here, and every slip is expected under
            // settlement 2024123 even with a second settlement opened.
            Assert.Equal("00 3", session.gcErrormessage);
            Assert.Equal(new[] { "1001|100|INE001A01018|2024123|1", "1002|200|INE002A01018|2024123|1", "1003|300|INE003A01018|2024123|1" },
                slips.Rows.Cast<DataRow>().Select(row => string.Join("|", row["SLIP_NO"], row["QTY"], row["ISIN"], row["SETT_NO"], row["PAYINFLG"])));
            Assert.Equal(3, Db.Query("select * from slipsthandler_hsh where slipflag = '1' and downloadflag = 'N'").Rows.Count);
        }

        [Fact]
        public void ExcelUploadGoesThroughItsOwnProcedure()
        {
            DataTable slips = Upload("EXCELUPLOAD", DateTime.Today, out Ldcommon.ldclasslibrary session);

            Assert.True(slips != null, session.gcErrormessage);
            // KARVY slips come back with pay-in flag 1, Excel uploads with 2.
            Assert.All(slips.Rows.Cast<DataRow>(), row => Assert.Equal("2", row["PAYINFLG"]));
        }

        [Fact]
        public void NoSlipsForTheSettlementIsRefused()
        {
            // A trade date of 1 January 2020 gives no slips: the call returns null and writes
            // nothing to slipsthandler_hsh.
            Assert.Null(Upload("KARVY", new DateTime(2020, 1, 1), out Ldcommon.ldclasslibrary session));
            Assert.Equal("There is no data for generation of slips", session.gcErrormessage);
            Assert.Empty(Db.Query("select * from slipsthandler_hsh").Rows);
        }

        [Fact]
        public void UnreadableFileIsReportedAndReleasesTheConnection()
        {
            Ldcommon.ldclasslibrary session = Db.Session();

            Assert.Null(new DematInsert().Benupload(1, "NSE", "N", "KARVY", session, "", 0, "missing.txt", folder, new LdAddon.ldclasslibrary(), "missing.txt"));
            Assert.StartsWith("00-ERRM-", session.gcErrormessage);
            // Even on failure the method is expected to leave gcConn null.
            Assert.Null(session.gcConn);
        }
    }
}
