/*
 * Tests the NSE auction file conversion for settlement 2021065, book type N. It reads an auction
 * trade file and an auction report, returns the report as a table and hands back the trades with
 * computed values. It also writes a converted trade file. The constructor seeds the settlement,
 * the AUC exchange parameter for client CL01, one entity with two exchange links and their
 * exchange details for symbol ABC; Dispose clears those tables. The Convert helper rewrites both
 * input files on each call and varies only the operation and penalty.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using DematInsertion;
using Xunit;

namespace Tests
{
    public class NseAuctionFileconversionTests : IDisposable
    {
        public NseAuctionFileconversionTests()
        {
            Db.OpenSettlement("NSE", "N", 2021065);
            Db.Execute("insert into exchangeparameter (exchangecode, operation, client) values ('NSE', 'AUC', 'CL01')");
            Db.Execute("insert into axsmain.vw_entity (entity_id, firm_number, entityname) values (1, :f, 'ENT1')", Db.Firm);
            Db.Execute("insert into axsmain.tbl_axsm_entity_exchange values (1, 10, 'C1', 'P1')");
            // The trailing space in 'P2 ' is expected to be trimmed, since the output lines show
            // P2.
            Db.Execute("insert into axsmain.tbl_axsm_entity_exchange values (1, 11, 'C2', 'P2 ')");
            // Both exchange details are for ABC. Their last values, 11 and 12, end the ABC output
            // lines, while the XYZ lines end with 0.
            Db.Execute("insert into axsmain.tbl_axsm_exchange_details values (10, 'NSE', 'N', 2021065, 'ABC', 80, 11)");
            Db.Execute("insert into axsmain.tbl_axsm_exchange_details values (11, 'NSE', 'N', 2021065, 'ABC', 100, 12)");
        }

        public void Dispose()
        {
            Db.Delete("sett_mst", "exchangeparameter", "axsmain.vw_entity", "axsmain.tbl_axsm_entity_exchange", "axsmain.tbl_axsm_exchange_details");
        }

        /// <summary>
        /// Builds one trade line; the symbol sets the ISIN (ABC gives INEABC01010), and value is
        /// the twelfth field.
        /// </summary>
        static string Trade(int number, string code, string client, int quantity, string value) =>
            $"05-Apr-21,{number},101500,{code},EQ,PT,12345,{client},{quantity},0,250.00,{value},O,C1,N,S1,B1,O1,CU1,INE{code}01010,ST,TT,OLW,OT,I,S,E,D,SY,BE,OM,STK,250,BC";

        DataTable Convert(TempFolder folder, Ldcommon.ldclasslibrary session, string operation, double penalty, out DataTable trades, out string file)
        {
            File.WriteAllLines(folder.File("auction.csv"), new[] { "header", Trade(1001, "ABC", "CL01", 100, "100"), Trade(1002, "XYZ", "CL02", 30, "50"), Trade(1003, "XYZ", "CL01", 20, "40"), Trade(1004, "ABC", "CL02", 30, "60") });
            // The XYZ report line leaves the eligible column blank.
            File.WriteAllLines(folder.File("report.csv"), new[] { "symbol,series,isin,payin,price,eligible,acf,totalqty", "ABC,BRS,INEABC01010,240.00,250.00,5000,4000,20",
                "XYZ,BRS,INEXYZ01010,240.00,250.00,,4000,20" });
            return new DematInsert().NseAuctionFileconversion(1, "NSE", "N", 2021065, session, folder.File("auction.csv"), folder.File("report.csv"), DateTime.Today,
                folder.Path, "", "", operation, new LdAddon.ldclasslibrary(), 0, penalty, 0, 0, 0.1, out trades, out file, 0, "", 0);
        }

        [Fact]
        public void AllocatesTradesAgainstTheHoldings()
        {
            using (var folder = new TempFolder())
            {
                Ldcommon.ldclasslibrary session = Db.Session();

                DataTable report = Convert(folder, session, "AUC", 20, out DataTable trades, out string file);

                Assert.True(report != null, session.gcErrormessage);
                Assert.Equal("OK4", session.gcErrormessage);
                // The ABC report row gains three trailing values: 0, 20 and DBNull.
                Assert.Equal(new object[] { "ABC", "BRS", "INEABC01010", 240m, 250m, 5000m, 4000m, 20m, 0m, 20m, DBNull.Value }, report.Rows[0].ItemArray);
                // A blank eligible value marks the line and gives it no auto close value.
                Assert.Equal(new object[] { "XYZ", "BRS", "INEXYZ01010", 240m, 250m, DBNull.Value, 4000m, 20m, 0m, 0m, "0" }, report.Rows[1].ItemArray);
                // Each expected value is the trade value times 1.2 plus one tenth of a percent of
                // it. For example, 100 gives 120 + 0.1 = 120.1 and 50 gives 60 + 0.05 = 60.05, in
                // line with the penalty 20 and the 0.1 passed in.
                Assert.Equal(new[] { "120.1", "60.05", "48.04", "72.06" }, trades.Rows.Cast<DataRow>().Select(row => row["valuearising"]));
                // Trade 1001's quantity of 100 comes back as 20, the ABC total quantity in the
                // report; the other trades keep their quantities.
                Assert.Equal(new object[] { 20m, 30m, 20m, 30m }, trades.Rows.Cast<DataRow>().Select(row => row["quantity"]));
                string tail = ",I,S,E,D,SY,BE,OM,STK,250,BC,";
                // Trade 1001, an ABC trade for CL01, is split into two lines with _1 and _2 on the
                // date, carrying participants P1 and P2. Trade 1004, an ABC trade for CL02, gives
                // only a _1 line with P2. The XYZ trades keep their ISIN in that field.
                Assert.Equal(new[]
                {
                    "trd_date,trd_no,trd_time,symbol,series,participant,tmcode,client,no_of_sec,disc_of_qty,price,seller_buyer,open_close,ctcl_id,stp_flg,scsm_secid,brcode,order_no,custodianid,isin,symboltype,trade_type,order_status,order_type,invflag,settleflag,entityname,deliveryval,synchronizingential,bid_extime,ord_modtime,strike_time,ltp,bankclient,valuearising,stt",
                    "05-Apr-21_1,1001,101500,ABC,EQ,PT,12345,CL01,100,0,250.00,120.1,C1,C1,N,S1,B1,O1,CU1,P1,ST,TT,OLW,OT" + tail + "11,,",
                    "05-Apr-21_2,1001,101500,ABC,EQ,PT,12345,CL01,100,0,250.00,120.1,20,C1,N,S1,B1,O1,CU1,P2,ST,TT,OLW,OT" + tail + "12,,",
                    "05-Apr-21,1002,101500,XYZ,EQ,PT,12345,CL02,30,0,250.00,60.05,30,C1,N,S1,B1,O1,CU1,INEXYZ01010,ST,TT,OLW,OT" + tail + "0,,",
                    "05-Apr-21,1003,101500,XYZ,EQ,PT,12345,CL01,20,0,250.00,48.04,20,C1,N,S1,B1,O1,CU1,INEXYZ01010,ST,TT,OLW,OT" + tail + "0,,",
                    "05-Apr-21_1,1004,101500,ABC,EQ,PT,12345,CL02,30,0,250.00,72.06,30,C1,N,S1,B1,O1,CU1,P2,ST,TT,OLW,OT" + tail + "12,,",
                }, File.ReadAllLines(file));
                // The output name is built from the exchange, book type and user id U1.
                Assert.StartsWith(folder.Path + "\\BSDADEMATCOMPETE_NSE_N_U1_", file);
            }
        }

        [Fact]
        public void OtherOperationIsRefused()
        {
            using (var folder = new TempFolder())
            {
                Ldcommon.ldclasslibrary session = Db.Session();
                session.moDataadapter = null; // as an earlier call on the same session leaves it

                // Any operation other than AUC is refused before output is produced, and trades is
                // left null.
                Assert.Null(Convert(folder, session, "EOD", 20, out DataTable trades, out string file));
                Assert.Equal("Auction file conversion properties not set", session.gcErrormessage);
                Assert.Null(trades);
            }
        }

        [Fact]
        public void NegativePenaltyIsRefused()
        {
            using (var folder = new TempFolder())
            {
                Ldcommon.ldclasslibrary session = Db.Session();

                // A penalty below zero is refused, and no table is returned.
                Assert.Null(Convert(folder, session, "AUC", -1, out DataTable trades, out string file));
                Assert.Equal("Penalty Amount cannot be less than 0.", session.gcErrormessage);
            }
        }
    }
}
