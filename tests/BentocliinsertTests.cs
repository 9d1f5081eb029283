/*
 * Checks DematInsert.bentocliinsert and CopyFiletoServer against the test database: a
 * ben-to-client table goes in as XML, comes out as a pipe-separated file with two lines for each
 * row that has a quantity, and is loaded into bentostkinput. xUnit builds a new instance for each
 * test, so the constructor's ben master row is inserted before every test and Dispose clears the
 * three tables the tests touch.
 */
using System;
using System.Data;
using System.IO;
using DematInsertion;
using Xunit;

namespace Tests
{
    public class BentocliinsertTests : IDisposable
    {
        public BentocliinsertTests()
        {
            // The bend code 10000001 and id IN300095 are what the passing tests hand to
            // bentocliinsert; the refusal test asks for 10000002, which has no row.
            Db.Execute("insert into benmaster (bendpcode, bendpid) values ('10000001', 'IN300095')");
        }

        public void Dispose()
        {
            Db.Delete("benmaster", "bentostkinput", "booking");
        }

        /// <summary>
        /// Builds the input table; each object array lists its values in the order of this column
        /// list.
        /// </summary>
        static DataTable Bento(params object[][] rows) => Tables.Make(
            "trefnumber,tsubno,boslipno,cdounits,custodianquantity,tdate:DateTime,bousrnam,borcvday,bordracc,demataccno,bopcreatedby,isincode,borefno,boseriesno", rows);

        [Fact]
        public void WritesTwoLinesPerHeldRowAndLoadsThem()
        {
            using (var folder = new TempFolder())
            {
                string xml = folder.Xml("bento.xml", Bento(
                    new object[] { "101", "1", "5001", "0", "150", new DateTime(2024, 3, 15), "CLIENT01", "2", "1234567890123456", "1201090000012345", "INUSER", "INE002A01018", "BO0001", "S1" },
                    new object[] { "102", "2", "5002", "0", "0", new DateTime(2024, 3, 15), "CLIENT02", "2", "1234567890123457", "1201090000012346", "INUSER", "INE002A01026", "BO0002", "S1" },
                    new object[] { "103", "3", "5003", "0", "25.5", new DateTime(2024, 3, 16), "CLIENT03", "3", "1234567890123458", "1201090000012347", "FUSER", "INE009A01021", "BO0003", "S2" }));
                Ldcommon.ldclasslibrary session = Db.Session();

                string result = new DematInsert().bentocliinsert("NSE", "R", session, folder.Path, xml, "IN300095", "10000001", 7, 1, "B", new LdAddon.ldclasslibrary());

                Assert.True(result == "OK", session.gcErrormessage);
                string[] lines =
                {
                    "NSE|R|101|1|20240315|CLIENT01|2|1234567890123456|150|1201090000012345|INUSER||INE002A01018|20240315|I|BO0001|2|7|S1|",
                    "NSE|R|101|5001|20240315|CLIENT01|2|1234567890123456|150|10000001|IN300095||INE002A01018|20240315|I|BO0001|2|7|S1|",
                    "NSE|R|103|3|20240316|CLIENT03|3|1234567890123458|25.5|1201090000012347|FUSER||INE009A01021|20240316|F|BO0003|3|7|S2|",
                    "NSE|R|103|5003|20240316|CLIENT03|3|1234567890123458|25.5|10000001|IN300095||INE009A01021|20240316|F|BO0003|3|7|S2|",
                };
                // The file name carries the exchange, the book type and the current date as
                // yyyyMMdd.
                Assert.Equal(lines, File.ReadAllLines(folder.File("InwardabsdtfromBenToNSE_R_U1_" + DateTime.Now.ToString("yyyyMMdd") + ".txt")));
                // Slip numbers are text, so ordering by trefnumber and slipno puts 1 before 5001
                // and 3 before 5003; row 0 is the client line of 101 and row 3 the bend line of
                // 103.
                DataTable loaded = Db.Query("select firmnumber, financialyear, trefnumber, slipno, quantity, accountno, dpid, dptype, productcode from bentostkinput order by trefnumber, slipno");
                Assert.Equal(4, loaded.Rows.Count);
                Assert.Equal(new object[] { Db.Firm, "2024-2025", "101", "1", "150", "1201090000012345", "INUSER", "I", "7" }, loaded.Rows[0].ItemArray);
                Assert.Equal(new object[] { Db.Firm, "2024-2025", "103", "5003", "25.5", "10000001", "IN300095", "F", "7" }, loaded.Rows[3].ItemArray);
            }
        }

        [Fact]
        public void UnknownBendPointIsRefused()
        {
            using (var folder = new TempFolder())
            {
                string xml = folder.Xml("bento.xml", Bento());
                Ldcommon.ldclasslibrary session = Db.Session();

                // Ben code 10000002 has no ben master row, so the call gives null and the message
                // names an empty bend point id.
                Assert.Null(new DematInsert().bentocliinsert("NSE", "R", session, folder.Path, xml, "IN300095", "10000002", 7, 1, "B", new LdAddon.ldclasslibrary()));
                Assert.Equal("Empty Bend point id. Please check and try again.", session.gcErrormessage);
            }
        }

        [Fact]
        public void CopyFiletoServerRemovesTheFirmsPoolRowsFirst()
        {
            using (var folder = new TempFolder())
            {
                // One booking row belongs to the session's firm and one to firm 999; after the
                // copy only firm 999's row is left, and the one-line file gives one bentostkinput
                // row.
                Db.Execute("insert into booking (firmnumber) values (:f)", Db.Firm);
                Db.Execute("insert into booking (firmnumber) values ('999')");
                File.WriteAllText(folder.File("stk.txt"), "NSE|R|1|2|20240315|C|2|3|10|4|5||6|20240315|I|7|2|7|S|\n");
                Ldcommon.ldclasslibrary session = Db.Session();

                Assert.True(new DematInsert().CopyFiletoServer(folder.File("stk.txt"), session, 1, "booking"), session.gcErrormessage);

                Assert.Equal("OK", session.gcErrormessage);
                Assert.Equal("999", Db.Query("select firmnumber from booking").Rows[0][0]);
                Assert.Single(Db.Query("select * from booking").Rows);
                Assert.Single(Db.Query("select * from bentostkinput").Rows);
            }
        }
    }
}
