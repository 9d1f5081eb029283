/*
 * Tests the conversion of a comma-separated PRN file for settlement BSE/CM/412 into slip
 * instruction files and a result table. The constructor seeds an open settlement, two
 * ISIN-to-scrip mappings and one custodian holding whose detail is XML. Dispose empties those
 * tables, so each test starts from the same rows. Every test calls the Convert helper with a fresh
 * session. It then reads the outcome from the returned table, the two file paths and
 * session.gcErrormessage.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using DematInsertion;
using Xunit;

namespace Tests
{
    public class DematprnconversionTests : IDisposable
    {
        public DematprnconversionTests()
        {
            // Db.OpenSettlement opens 412 from the day before today to the day after, so the run
            // date always falls inside it.
            Db.OpenSettlement("BSE", "CM", 412);
            Db.Execute("insert into isinmaster (td_isin, scripcode) values ('INE002A01018', 500325)");
            Db.Execute("insert into isinmaster (td_isin, scripcode) values ('INE009A01021', 500112)");
            Db.Execute("insert into custodianholdingheader values (:f, 1, 1, '1203320000000099', '', 'IN')", Db.Firm);
            // This XML detail supplies the returned table's first row: account 1203320000000099,
            // scrip 500325 and RE_qty 10.
            Db.Execute("insert into custodianholdingdetail values (:f, 1, 1, '<PRTFS_Data><SCRIP_CD>500325</SCRIP_CD><SETTMNT_ID>412</SETTMNT_ID><RE_Qty>10</RE_Qty></PRTFS_Data>')", Db.Firm);
        }

        public void Dispose()
        {
            Db.Delete("sett_mst", "isinmaster", "custodianholdingheader", "custodianholdingdetail");
        }

        /// <summary>
        /// Fixes every argument except the file, operation and session. The last date, 5 January
        /// 2024, appears as 05/01/2024 in the slip lines. "NB" appears in the NSDL line and "CB" in
        /// the CDSL line.
        /// </summary>
        static DataTable Convert(TempFolder folder, string file, string operation, Ldcommon.ldclasslibrary session, out string cdsl, out string nsdl) =>
            new DematInsert().dematprnconversion(1, "BSE", "CM", 412, session, file, DateTime.Today, folder.Path, "", "", operation, out cdsl, out nsdl, 0, "NB", "CB", "A",
                new LdAddon.ldclasslibrary(), new Ldmasters.ldclasslibrary(), new DateTime(2024, 1, 5));

        [Fact]
        public void WritesTheKeptLinesAsSlipInstructions()
        {
            using (var folder = new TempFolder())
            {
                File.WriteAllLines(folder.File("prn.csv"), new[]
                {
                    "ACCOUNT,CODE,SETT,PRTFS,BRANCH,BANK,SCRIP,RE_QTY,STATUS,DM_QTY,QTY",
                    "1203320000000051,16,412,P001,B01,ANYBANK,500325,100,IN,100,100",
                    "1203320000000052,33,412,P001,B01,ANYBANK,500325,70,IN,70,70",
                    "IN30009510000001,16,412,P002,B02,ANYBANK,500112,50,OUT,50,50",
                });
                Ldcommon.ldclasslibrary session = Db.Session();

                // "33" is the operation accepted here; the second test shows "44" being refused.
                DataTable rows = Convert(folder, folder.File("prn.csv"), "33", session, out string cdsl, out string nsdl);

                Assert.True(rows != null, session.gcErrormessage);
                Assert.Equal("00 : Sucessfully Converted Data Count :3", session.gcErrormessage);
                // The input line with CODE 33 (account ending 052, quantity 70) appears in neither
                // slip file nor in the returned accounts.
                Assert.Equal(new[] { "1~SLIP~CB~412~500325~413~05/01/2024~100~~~~0~0~~" }, File.ReadAllLines(cdsl));
                Assert.Equal(new[] { "2~SLIP~NB~412~500112~414~05/01/2024~50~~~~0~0~~" }, File.ReadAllLines(nsdl));
                // The CDSL file name is built from the exchange, book type, settlement and the
                // session's user id U1.
                Assert.StartsWith(folder.Path + "\\CDSL_BSE_CM_412_U1_", cdsl);
                Assert.Equal(new object[] { "1203320000000099", "1203320000000051", "IN30009510000001" }, rows.Rows.Cast<DataRow>().Select(row => row["accountnumber"]));
                Assert.Equal(new object[] { "500325", "10" }, new[] { rows.Rows[0]["scripcode"], rows.Rows[0]["RE_qty"] });
                // The input BANK column is ANYBANK, yet the expected bank name in the second row
                // is C.D.S.L.
                Assert.Equal("C.D.S.L", rows.Rows[1]["bankname"]);
            }
        }

        [Fact]
        public void OtherOperationIsRefused()
        {
            using (var folder = new TempFolder())
            {
                Ldcommon.ldclasslibrary session = Db.Session();

                Assert.Null(Convert(folder, folder.File("prn.csv"), "44", session, out string cdsl, out string nsdl));
                Assert.Equal("16443 : Please Check Radiobutton For Nsdl Or Cdsl", session.gcErrormessage);
            }
        }

        [Fact]
        public void MissingPrnFileIsRefused()
        {
            using (var folder = new TempFolder())
            {
                Ldcommon.ldclasslibrary session = Db.Session();
                session.moDataadapter = null; // as an earlier call on the same session leaves it

                // An empty file name is refused with the message below, and no table is returned.
                Assert.Null(Convert(folder, "", "33", session, out string cdsl, out string nsdl));
                Assert.Equal("16340 : Please Select PRN File", session.gcErrormessage);
            }
        }
    }
}
