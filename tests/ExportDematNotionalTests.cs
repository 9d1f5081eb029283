/*
 * Tests ExportDematNotional, which reads client holdings from an XML table and writes export
 * files. The file layout depends on the direct and transnet flags and the depository. The
 * constructor seeds DP slave and batch rows, an exchange parameter for each of DBTF and DBFR, a
 * counter and a security row; Dispose clears those tables. The Export helper uses a session whose
 * user id is operator1 and requires the result "00". It returns the lines of every file listed
 * with a path in the returned table.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using DematInsertion;
using Xunit;

namespace Tests
{
    public class ExportDematNotionalTests : IDisposable
    {
        public ExportDematNotionalTests()
        {
            Db.Execute("insert into trn_dpslaves (dpid, clientid) values ('IN120109', 'SC')");
            // The batch values A, B and C appear together as ABC, followed by settlement 2024045,
            // in the expected lines.
            Db.Execute("insert into trn_dpbatches values ('IN120109', 'SC', 'A', 'B', 'C')");
            foreach (string operation in new[] { "DBTF", "DBFR" })
            {
                // The CM123 and 12010900 values from these rows appear in the expected headers and
                // details.
                Db.Execute("insert into exchangeparameter (exchangecode, operation, dpid, cmbpid, filefield3, entrydate) values ('NSE', :o, 'CDSL', 'CM123', '12010900', '')", operation);
            }
            Db.Execute("insert into mst_counters values (17001, 42)");
            Db.Execute("insert into mst_security values ('CDSL', '7')");
        }

        public void Dispose()
        {
            Db.Delete("trn_dpslaves", "trn_dpbatches", "exchangeparameter", "mst_counters", "mst_security");
        }

        /// <summary>
        /// Client ids step by 55545 and quantities by 150, so row 0 is 00012345 with 100 and row 1
        /// is 00067890 with 250. Even rows have a blank ISIN; odd rows have INE002A01018.
        /// </summary>
        static DataTable Holdings(int count) => Tables.Make("clientid,totalholding:Decimal,isincode,executiondate",
            Enumerable.Range(0, count).Select(n => new object[] { (12345 + n * 55545).ToString("00000000"), 100m + n * 150, n % 2 == 0 ? "" : "INE002A01018", "2024-03-05" }).ToArray());

        static string[][] Export(TempFolder folder, DataTable holdings, int direct, int transnet, string depository, string operation, out string result)
        {
            Ldcommon.ldclasslibrary session = Db.Session();
            session.gcUserid = "operator1";
            result = new DematInsert().ExportDematNotional(session, new LdAddon.ldclasslibrary(), folder.Path, folder.Xml("dpc9.xml", holdings), new DateTime(2024, 3, 5),
                direct, transnet, 1, depository, operation, "NSE", 2024045, "SC", "IN120109", out DataTable files, 0);
            Assert.True(result == "00", session.gcErrormessage);
            // Rows without a file path are skipped, so only written files are read.
            return files.Rows.Cast<DataRow>().Where(row => row["filepath"] != DBNull.Value).Select(row => File.ReadAllLines((string)row["filepath"])).ToArray();
        }

        [Fact]
        public void TransnetNsdlWritesSeventyFiveDetailsAFile()
        {
            using (var folder = new TempFolder())
            {
                // The 77 holdings are split 75 + 2. The first file has a header and 75 details (76
                // lines); the second has a header and 2 details.
                string[][] files = Export(folder, Holdings(77), 0, 1, "NSDL", "DBTF", out string result);

                Assert.Equal(2, files.Length);
                // The header carries the detail count: 75 here and 2 in the second file.
                Assert.Equal("2812010900000000751000000752024030", files[0][0].Substring(0, 34));
                Assert.Equal(76, files[0].Length);
                Assert.Equal("3001ABC2024045CM1232024030500012345000000000100" + "00000000ABC2024045", files[0][1]);
                Assert.Equal(new[] { "28120109000000000210000000220240305", "3001ABC2024045CM123" }, new[] { files[1][0], files[1][1].Substring(0, 19) });
                Assert.Equal(3, files[1].Length);
            }
        }

        [Fact]
        public void TransnetOtherDepositoryCountsTheRowsInTheHeader()
        {
            using (var folder = new TempFolder())
            {
                DataTable holdings = Holdings(2);
                // Adds a second row for client 00067890 with quantity 400, giving that client two
                // rows.
                holdings.Rows.Add("00067890", 400m, "", "2024-03-05");
                string[][] files = Export(folder, holdings, 0, 1, "CDSL", "DBFR", out string result);

                // The sequence counts each client's rows.
                Assert.Equal(new[]
                {
                    "2812010900000000033000000000320240305",
                    "90000000012345123450112425404524254045CM12300012345000000000100" + "0000000020240305",
                    "90000000012345123450112425404524254045CM12300067890000000000250" + "0000000020240305",
                    "90000000012345123450222425404524254045CM12300067890000000000400" + "0000000020240305",
                }, files.Single());
            }
        }

        [Fact]
        public void DirectExportPadsTheQuantity()
        {
            using (var folder = new TempFolder())
            {
                string[][] files = Export(folder, Holdings(2), 1, 0, "CDSL", "DBTF", out string result);

                // Quantities are padded to twelve digits, so 100 becomes 000000000100. Only the
                // detail whose row has an ISIN repeats that ISIN and carries the user id
                // operator1.
                Assert.Equal(new[]
                {
                    "120109          0000020004203052" + "4AUTO",
                    "117C0305241201090000012345000000000100" + "00000000CM123   ABC202404500012345ABC2024045AUTO",
                    "117C0305241201090000067890000000000250" + "00000000CM123   ABC2024045INE002A01018000000067890ABC2024045INE002A01018000000067890/operator1/operator1/AUTO",
                }, files.Single());
            }
        }

        [Fact]
        public void PlainFileHasTotalsAndDetails()
        {
            using (var folder = new TempFolder())
            {
                string[][] files = Export(folder, Holdings(2), 0, 0, "CDSL", "DBTF", out string result);

                // The first line holds the row count 2 and the quantity total 350 (100 + 250).
                // Each detail carries its row's date, client id and quantity, plus a per-row
                // sequence of 0 or 1.
                Assert.Equal(new[]
                {
                    "000002000000000035000000000",
                    "202403051201090000012345000000000100   CM123   992024045                0         0         ABC2024045",
                    "202403051201090000067890000000000250   CM123   992024045                1         1         ABC2024045",
                }, files.Single());
            }
        }

        [Fact]
        public void MissingXmlIsRefused()
        {
            Ldcommon.ldclasslibrary session = Db.Session();

            // A missing XML path fails before anything is written, and the call returns null.
            Assert.Null(new DematInsert().ExportDematNotional(session, new LdAddon.ldclasslibrary(), "", "/nonexistent/dpc9.xml", DateTime.Today, 0, 0, 1, "CDSL", "DBTF",
                "NSE", 2024045, "SC", "IN120109", out DataTable files, 0));
            Assert.StartsWith("File Doesn't Exists", session.gcErrormessage);
        }
    }
}
