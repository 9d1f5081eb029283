/*
 * Tests for SavePayoutupload, which turns payout rows from an XML table into lines of a PAYOUTFILE
 * text file and loads those lines into bentostkinput. Run writes the rows to XML, calls the method
 * with depository " 12099999 " and payout date 2024-03-20, and returns the file's lines, or null
 * if it did not find exactly one file. The constructor seeds one dpmaster BO, whose lines carry 1
 * and its pdptrxno 7 where other BOs get 0 and 0. Further tests check netting, direct upload and
 * three failure paths.
 */
using System;
using System.Data;
using System.IO;
using DematInsertion;
using Xunit;

namespace Tests
{
    public class SavePayoutuploadTests : IDisposable
    {
        public SavePayoutuploadTests()
        {
            Db.OpenSettlement("NSE", "N", 2024045);
            Db.Execute("insert into dpmaster (dpcode, cltdpno, pdptrxno) values ('D1', '1201090000000001', 7)");
        }

        public void Dispose()
        {
            Db.Execute("delete from sett_mst where ctrl_exc_cd = 'NSE'");
            Db.Delete("dpmaster", "bentostkinput");
        }

        static DataTable Payout(params object[][] rows) => Tables.Make(
            "COUNTER_ACCOUNT_NUMBER:Int64,BENEFIT_FLAG:Int32,COUNTER_BO,PAYOUT_DEST_QTY:Double,PAYOUT_DEST_PAYMENT_DATE:DateTime,PAYOUT_CDSL_AUTOIDNUM,PAYOUT_REF_NO,"
            + "COMPANY_ID:Int32,PAYOUT_DEST_ISIN,PAYOUT_DEST_DPID,AUTO_SETTLEMENT_NUMBER,PAYOUT_DEST_STATUS,IF_NO_PAYMNET_THEN_BENEQTY:Double,CCLEARINGBO,"
            + "CCLEARINGACCOUNT,DASABENEF,COUNTER_BO_OTHERDP,COTHERDPACCOUNT,DASACLEARING,COUNTER_DPID,PAYOUT_EXCM_BROKERID,DISPUTEID,PAYOUT_REMARKS,BATCH_NO", rows);

        /// <summary>
        /// id stands for one input row and tags its reference, clearing, other-DP and remark
        /// fields, so each output value can be traced back to its row.
        /// </summary>
        static object[] Row(long account, int flag, string bo, double quantity, string id, string status) => new object[]
        {
            account, flag, bo, quantity, new DateTime(2024, 3, 15), id, "REF" + id, 5, "INE002A01018", "12010900", "2024045", status, 0.0,
            "CLRBO" + id, "CLRACC" + id, "DASB" + id, "OTHBO" + id, "OTHACC" + id, "DASC" + id, "12010901", "BRK1", "DSP1", "REM" + id, "B" + id,
        };

        static string[] Run(string source, DataTable rows, bool direct, Ldcommon.ldclasslibrary session, out bool result)
        {
            using (var folder = new TempFolder())
            {
                string xml = folder.Xml("payout.xml", rows);
                // The depository id is passed padded with spaces, and the direct test expects it
                // as 12099999.
                result = new DematInsert().SavePayoutupload(1, source, session, "", "NSE", "N", 2024045, " 12099999 ", DateTime.Today, xml, folder.Path + "\\", 0,
                    new LdAddon.ldclasslibrary(), new DateTime(2024, 3, 20), direct);
                string[] files = Directory.GetFiles(folder.Path, "PAYOUTFILE_NSE_N_U1_*.txt");
                return files.Length == 1 ? File.ReadAllLines(files[0]) : null;
            }
        }

        [Fact]
        public void NetsEachAccountRunIntoASummaryLine()
        {
            Ldcommon.ldclasslibrary session = Db.Session();
            // Account 100 has a second BO between its rows and a flagged row, neither of which splits or adds to the BO's netted line.
            string[] lines = Run("GENERAL", Payout(Row(200, 0, "1201090000000002", 30, "3", "Pending"), Row(100, 0, "1201090000000001", 60, "1", "Available For Delivery"),
                Row(100, 0, "1201090000000009", 10, "6", "Pending"), Row(300, 1, "1201090000000003", 90, "4", "Pending"),
                Row(100, 0, "1201090000000001", 40, "2", "Credited To Hold"), Row(100, 1, "1201090000000001", 500, "5", "Pending")), false, session, out bool result);

            Assert.True(result, session.gcErrormessage);
            Assert.Equal("Sent Payout to the CDSL Server For 6", session.gcErrormessage);
            // Account 100 comes first although account 200's row is first in the input. The
            // summary line for BO …0001 nets 60 + 40 = 100, and one detail line follows for each
            // of its rows. The rows with BENEFIT_FLAG 1 (ids 4 and 5) produce no lines. Detail
            // lines for BO …0001 carry the CLR/DASB fields, and the others carry the OTH/DASC
            // fields.
            Assert.Equal(new[]
            {
                "1,REF1,5,1,7,20240315,,INE002A01018,12010900,1201090000000001,100,100,20240315,1200000000000001,1200000000000001,11,2024045",
                "1,REF1,5,1,7,20240315,,INE002A01018,12010901,1201090000000001,60,CLRACC1,CLRBO1,,20240320,1200000000000001,DASB1,BRK1,11,DSP1,REM1,,",
                "2,REF2,5,1,7,20240315,,INE002A01018,12010901,1201090000000001,40,CLRACC2,CLRBO2,,20240320,1200000000000001,DASB2,BRK1,11,DSP1,REM2,,",
                "6,REF6,5,0,0,20240315,,INE002A01018,12010900,1201090000000009,10,100,20240315,1200000000000001,1200000000000001,11,2024045",
                "6,REF6,5,0,0,20240315,,INE002A01018,12010901,1201090000000009,10,OTHACC6,OTHBO6,,20240320,1200000000000001,DASC6,BRK1,11,DSP1,REM6,,",
                "3,REF3,5,0,0,20240315,,INE002A01018,12010900,1201090000000002,30,200,20240315,1200000000000001,1200000000000001,11,2024045",
                "3,REF3,5,0,0,20240315,,INE002A01018,12010901,1201090000000002,30,OTHACC3,OTHBO3,,20240320,1200000000000001,DASC3,BRK1,11,DSP1,REM3,,",
            }, lines);
            DataTable loaded = Db.Query("select firmnumber, exchangecode from bentostkinput order by exchangecode");
            // One bentostkinput row for each of the seven file lines, stamped with the firm
            // number.
            Assert.Equal(7, loaded.Rows.Count);
            Assert.Equal(Db.Firm, loaded.Rows[0]["firmnumber"]);
        }

        [Fact]
        public void DirectUploadUsesThePayoutDateAndDepository()
        {
            Ldcommon.ldclasslibrary session = Db.Session();
            string[] lines = Run("ANY", Payout(Row(100, 0, "1201090000000001", 60, "1", "Pending")), true, session, out bool result);

            Assert.True(result, session.gcErrormessage);
            // With direct set, the dates become the 2024-03-20 payout date rather than the row's
            // payment date. The depository id, a 1 where the other test has 11, and the batch
            // number B1 also appear.
            Assert.Equal(new[]
            {
                "1,REF1,5,1,7,20240320,,INE002A01018,12010900,1201090000000001,60,100,20240320,12099999,12099999,1,2024045",
                "1,REF1,5,1,7,20240320,,INE002A01018,12010901,1201090000000001,60,CLRACC1,CLRBO1,,20240320,12099999,DASB1,BRK1,1,DSP1,REM1,B1,",
            }, lines);
        }

        [Fact]
        public void UnknownSourceIsRefused()
        {
            Ldcommon.ldclasslibrary session = Db.Session();

            // An unknown source writes no file, so Run returns null.
            Assert.Null(Run("XYZ", Payout(), false, session, out bool result));
            Assert.False(result);
            Assert.Equal("Source is not available in options", session.gcErrormessage);
        }

        [Fact]
        public void MissingXmlIsRefused()
        {
            Ldcommon.ldclasslibrary session = Db.Session();

            Assert.False(new DematInsert().SavePayoutupload(1, "GENERAL", session, "", "NSE", "N", 2024045, "", DateTime.Today, "/nonexistent/payout.xml", "", 0,
                new LdAddon.ldclasslibrary(), DateTime.Today, false));
            Assert.Equal("Supplied XML File /nonexistent/payout.xml does not exists.", session.gcErrormessage);
        }

        [Fact]
        public void AnExceptionIsReportedAsFailure()
        {
            using (var folder = new TempFolder())
            {
                // The XML holds only BENEFIT_FLAG, and the resulting exception is reported as a
                // false result with an "Error: " message.
                File.WriteAllText(folder.File("payout.xml"), "<NewDataSet><row><BENEFIT_FLAG>0</BENEFIT_FLAG></row></NewDataSet>");
                Ldcommon.ldclasslibrary session = Db.Session();

                Assert.False(new DematInsert().SavePayoutupload(1, "GENERAL", session, "", "NSE", "N", 2024045, "", DateTime.Today, folder.File("payout.xml"), "", 0,
                    new LdAddon.ldclasslibrary(), DateTime.Today, false));
                Assert.StartsWith("Error: ", session.gcErrormessage);
            }
        }
    }
}
