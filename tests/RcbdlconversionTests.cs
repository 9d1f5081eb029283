/*
 * Tests for Rcbdlconversion, which turns a lot file into a comma-separated import file for
 * depository "cdsl" and returns the parsed rows. The constructor opens BSE/BT settlement 412 and
 * maps two ISINs to companies through data_split, and Dispose clears those tables. One theory runs
 * both input layouts: format 0 is fixed-width, built by Fixed, and format 1 is comma-separated
 * with a header line. Further tests cover an unknown ISIN and an empty file name.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using DematInsertion;
using Xunit;

namespace Tests
{
    public class RcbdlconversionTests : IDisposable
    {
        public RcbdlconversionTests()
        {
            Db.OpenSettlement("BSE", "BT", 412);
            foreach (string split in new[] { "RIL", "TCS" })
                Db.Execute("insert into companylist (exchangecode, booktypecode, data_split) values ('BSE', 'BT', :s)", split);
            Db.Execute("insert into isinmaster (td_isin, data_split) values ('INE002A01018', 'RIL')");
            Db.Execute("insert into isinmaster (td_isin, data_split) values ('INE467B01029', 'TCS')");
        }

        public void Dispose()
        {
            Db.Delete("sett_mst", "companylist", "isinmaster");
        }

        /// <summary>
        /// Column widths: 7-digit serial (1 → "0000001"), 12-character ISIN, name padded to 41,
        /// quantity right-aligned in 12, "01cdsl", account name padded to 30, then 16 blanks.
        /// </summary>
        static string Fixed(int serial, string isin, int quantity) =>
            serial.ToString("0000000") + isin + "SECURITY".PadRight(41) + quantity.ToString().PadLeft(12) + "01cdsl" + "POOL ACCOUNT".PadRight(30) + new string(' ', 16);

        /// <summary>
        /// format picks the input layout, and output receives the path of the generated file. The
        /// 2024-01-05 date reappears in every output line.
        /// </summary>
        static DataTable Convert(TempFolder folder, string file, Ldcommon.ldclasslibrary session, int format, out string output) =>
            new DematInsert().Rcbdlconversion(1, "BSE", "BT", 412, session, file, DateTime.Today, folder.Path, "", "", "cdsl", "", out output, 0, "NB", "CB",
                new LdAddon.ldclasslibrary(), new Ldmasters.ldclasslibrary(), new DateTime(2024, 1, 5), format);

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void WritesOneImportLinePerAllocatedRow(int format)
        {
            using (var folder = new TempFolder())
            {
                // In the comma-separated layout the ISIN is field 7, the serial is field 10 and
                // the quantity is the last field. The first line is a header.
                File.WriteAllLines(folder.File("rcbdl.txt"), format == 0
                    ? new[] { Fixed(1, "INE002A01018", 100), Fixed(2, "INE467B01029", 25) }
                    : new[] { "header", "f0,f1,f2,f3,f4,f5,f6,INE002A01018,f8,f9,0000001,f11,f12,f13,BSDL,PKT,100", "f0,f1,f2,f3,f4,f5,f6,INE467B01029,f8,f9,0000002,f11,f12,f13,BSDL,PKT,25" });
                Ldcommon.ldclasslibrary session = Db.Session();

                DataTable rows = Convert(folder, folder.File("rcbdl.txt"), session, format, out string output);

                Assert.True(rows != null, session.gcErrormessage);
                Assert.Equal("1521: 7Data file generated/imported succesfully.  No of records: 2", session.gcErrormessage);
                // The output name joins the depository, exchange, book type, "U1" and the
                // settlement number.
                Assert.Equal(folder.Path + "\\cdsl_BSE_BT_U1_412.txt", output);
                // Lines are numbered from 0 and write the exchange in lower case, then the "NB"
                // argument, settlement 412, the ISIN, the date and the quantity.
                Assert.Equal(new[] { "0,bse,NB,412,INE002A01018,413,2024-01-05,100,,,,0,0,,", "1,bse,NB,412,INE467B01029,414,2024-01-05,25,,,,0,0,," }, File.ReadAllLines(output));
                Assert.Equal(new[] { "0000001", "0000002" }, rows.Rows.Cast<DataRow>().Select(row => row["td_serialno"]));
            }
        }

        [Fact]
        public void MissingIsinIsFlaggedAndWithholdsTheFile()
        {
            using (var folder = new TempFolder())
            {
                File.WriteAllLines(folder.File("rcbdl.txt"), new[] { Fixed(1, "INE002A01018", 100), Fixed(2, "INE999Z01011", 25) });
                Ldcommon.ldclasslibrary session = Db.Session();

                DataTable rows = Convert(folder, folder.File("rcbdl.txt"), session, 0, out string output);

                // The known ISIN keeps an empty td_intusefield, and only the unknown one is
                // flagged.
                Assert.Equal(new object[] { "", " : ISIN not available" }, rows.Rows.Cast<DataRow>().Select(row => row["td_intusefield"]));
                // One unmatched ISIN leaves the whole file empty, so the valid first row is not
                // written either.
                Assert.Empty(File.ReadAllLines(output));
            }
        }

        [Fact]
        public void EmptyFileNameIsRefused()
        {
            using (var folder = new TempFolder())
            {
                Ldcommon.ldclasslibrary session = Db.Session();
                session.moDataadapter = null; // as an earlier call on the same session leaves it

                Assert.Null(Convert(folder, "", session, 0, out string output));
                // An empty file name makes the method return null with a 14205 error.
                Assert.StartsWith("14205: ", session.gcErrormessage);
            }
        }
    }
}
