/*
 * Tests for odd-lot conversion: OddLotconversion reads a space-separated lot file and merges the
 * converted lines into the obligations, and SaveOddlotconversion allocates odd-lot quantities from
 * an XML table against pending shortages. Each class seeds its rows through Db in the constructor
 * and deletes them in Dispose, and xUnit builds a new instance for every test, so every test
 * starts from the same data. A test writes its input into a TempFolder, takes a session from
 * Db.Session(), and then checks the return value, session.gcErrormessage and the text files
 * written into the folder.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using DematInsertion;
using Xunit;

namespace Tests
{
    public class OddLotconversionTests : IDisposable
    {
        /// <summary>
        /// Opens BSE/N settlement 2324145, which the third input line does not match, and seeds an
        /// obligation with CB 5 for client 612345 on instrument BSE.
        /// </summary>
        public OddLotconversionTests()
        {
            Db.OpenSettlement("BSE", "N", 2324145);
            Db.Execute("insert into companylist (exchangecode, booktypecode, accountcode, shortname) values ('BSE', 'N', '112346    ', 'CO SIX')");
            // The 105 expected for this client below is this 5 plus the 100 converted from the
            // first input line.
            Db.Execute("insert into ppersonalfundobl (ccdclientid, instrumentcode, cb) values ('612345', 'BSE', 5)");
        }

        public void Dispose()
        {
            // Removes every table the constructor wrote to, so the next test's seeding does not
            // add duplicate rows.
            Db.Delete("sett_mst", "companylist", "ppersonalfundobl");
        }

        /// <summary>
        /// Passes the same date as both start and end, uses folder.Path as the output directory and
        /// fixes the settlement to 1/BSE/N/2324145.
        /// </summary>
        static DataTable Convert(TempFolder folder, Ldcommon.ldclasslibrary session, DateTime start) =>
            new DematInsert().OddLotconversion(1, "BSE", "N", 2324145, session, folder.File("odd.txt"), start, start, folder.Path, "", "", "",
                new LdAddon.ldclasslibrary(), new Ldmasters.ldclasslibrary(), "BSE");

        /// <summary>
        /// The expected output maps "00001234C LEQUITY100 … 612345 40 … 1" to
        /// "00001234|612345|100|BSE|40|", and a trailing 0 gives "Pool" instead of "BSE". Only the
        /// third line carries settlement 2324999, and it is the one line left out of the converted
        /// file.
        /// </summary>
        static readonly string[] Input =
        {
            "00001234C LEQUITY100 INE002A01018 612345   40 2324145 1",
            "00005678C LEQUITY50 INE009A01021 612346   30 2324145 0",
            "00009999C LEQUITY70 INE009A01021 612347   20 2324999 1",
        };

        [Fact]
        public void MergesTheConvertedLinesIntoTheObligations()
        {
            using (var folder = new TempFolder())
            {
                File.WriteAllLines(folder.File("odd.txt"), Input);
                Ldcommon.ldclasslibrary session = Db.Session();

                DataTable obligations = Convert(folder, session, DateTime.Today);

                Assert.True(obligations != null, session.gcErrormessage);
                // On success the session message is "02", not an empty string.
                Assert.Equal("02", session.gcErrormessage);
                // Single() requires exactly one converted file besides its _Status companion.
                string converted = Directory.GetFiles(folder.Path, "BSEOddlot_BSE_N_U1_*.txt").Single(file => !file.EndsWith("_Status.txt"));
                Assert.Equal(new[] { "00001234|612345|100|BSE|40|", "00005678|612346|50|Pool|30|" }, File.ReadAllLines(converted));
                // The status file echoes every input line: converted lines get "|UpdStatus|", and
                // the skipped line gets its parsed fields listed by name.
                Assert.Equal(new[] { Input[0] + "|UpdStatus|", Input[1] + "|UpdStatus|",
                    Input[2] + "|CCDClientID|00009999|InstrumentCode|612347|OpeningBalance|70|ClosingBalance|20|ISIN|2324999" },
                    File.ReadAllLines(converted.Replace(".txt", "_Status.txt")));
                Assert.Equal(new object[] { "612345", "BSE", 105m, DBNull.Value, DBNull.Value }, Row(obligations.Rows[0]));
                // Only the second row, the one added by conversion, has Company and
                // Participantcode filled.
                Assert.Equal(new object[] { "612346", "Pool", 50m, "CO SIX", "00005678" }, Row(obligations.Rows[1]));
            }
        }

        /// <summary>
        /// Reads the five compared columns in a fixed order so that whole rows can be compared at
        /// once.
        /// </summary>
        static object[] Row(DataRow row) => new[] { row["CCDClientID"], row["InstrumentCode"], row["CB"], row["Company"], row["Participantcode"] };

        [Fact]
        public void StartDateAfterTheSettlementIsRefused()
        {
            using (var folder = new TempFolder())
            {
                File.WriteAllLines(folder.File("odd.txt"), Input);
                Ldcommon.ldclasslibrary session = Db.Session();

                // A start date five days after today is rejected: the method returns null and sets
                // the 11266 message.
                Assert.Null(Convert(folder, session, DateTime.Today.AddDays(5)));
                Assert.Equal("11266 Start Date Does not exist in the Database.", session.gcErrormessage);
            }
        }
    }

    public class SaveOddlotconversionTests : IDisposable
    {
        public SaveOddlotconversionTests()
        {
            Db.Execute("insert into client_accounts values ('B1', 'A1', null, 'BSE', 'N', 2324145)");
            Db.Execute("insert into dclient_accounts values ('B2', 'A2', null, 'BSE', 'N', 2324145)");
            // B1/A1 has a client_accounts row and B2/A2 a dclient_accounts row, while B3/A3 has
            // neither. Both :q placeholders get shortage[5], so each shortage is seeded with equal
            // quantities (6, 7, 3, 9).
            foreach (object[] shortage in new[]
            {
                new object[] { "B1", "A1", "12345", "600000", 12, 6 }, new object[] { "B1", "A1", "12345", "600000", 20, 7 },
                new object[] { "B2", "A2", "23456", "75000", 5, 3 }, new object[] { "B3", "A3", "23456", "100000", 9, 9 },
            })
                Db.Execute("insert into shortagedetails values ('BSE', 'N', 2324145, :b, :a, :i, :g, :d, :q, :q, 'P')",
                    shortage[0], shortage[1], shortage[2], shortage[3], shortage[4], shortage[5], shortage[5]);
        }

        public void Dispose()
        {
            Db.Delete("client_accounts", "dclient_accounts", "shortagedetails");
        }

        [Fact]
        public void AllocatesTheOddLotsToThePendingShortages()
        {
            using (var folder = new TempFolder())
            {
                // Company 12345 gets 10 lots at rate 12.5, and company 23456 gets 8 lots at rate
                // 2.5.
                string xml = folder.Xml("oddlot.xml", Tables.Make("Oddlotqty:Double,Clmtcmpid,CLIENTGROUP,Insurdccode,Deliverydate:DateTime,Mrktrate:Double",
                    new object[] { 10.0, "12345", "INS", "500325", new DateTime(2024, 12, 16), 12.5 },
                    new object[] { 8.0, "23456", "RET", "500326", new DateTime(2024, 12, 16), 2.5 }));
                Ldcommon.ldclasslibrary session = Db.Session();

                string result = new DematInsert().SaveOddlotconversion(session, xml, "BSE", "N", 2324145, folder.Path, new LdAddon.ldclasslibrary(), out string file, DateTime.Today);

                Assert.True(result == "OK", session.gcErrormessage);
                // The output name is "U1", the current date as ddMMyyyy and
                // "_Oddlot_Converted.txt".
                Assert.Equal(Path.Combine(folder.Path, "U1" + DateTime.Now.ToString("ddMMyyyy") + "_Oddlot_Converted.txt"), file);
                // The 10 lots fill the shortage of 6 and put the other 4 on the next one, and the
                // 8 lots split 3 + 5 the same way. Rates appear times 100 (12.5 → 1250), the first
                // field is the company id after a 5, and the fourth line carries the CLIENTGROUP
                // "RET" where the others carry the company id.
                Assert.Equal(new[]
                {
                    "512345~500325~20241216~9013~1250~6~20241216~12345~M~20241216~9013~",
                    "512345~500325~20241216~18034~1250~4~20241216~12345~M~20241216~18034~",
                    "523456~500326~20241216~27040~250~3~20241216~23456~N~20241216~27040~",
                    "523456~500326~20241216~27041~250~5~20241216~RET~N~20241216~27041~",
                }, File.ReadAllLines(file));
            }
        }
    }
}
