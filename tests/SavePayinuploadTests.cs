/*
 * Tests for SavePayinupload, which loads pay-in records from an XML table into the firm's
 * payin_upload table. Upload writes two records and calls the method with a given source name, and
 * Dispose empties the table and the NSE settlement rows. A "pay_in" source inserts two rows per
 * record, and an unknown source inserts nothing.
 */
using System;
using System.Data;
using DematInsertion;
using Xunit;

namespace Tests
{
    public class SavePayinuploadTests : IDisposable
    {
        /// <summary>
        /// The table name is prefixed with the firm.
        /// </summary>
        readonly string table = Db.Firm + "werks_nsdl.payin_upload";

        public SavePayinuploadTests()
        {
            Db.OpenSettlement("NSE", "N", 2024045);
        }

        public void Dispose()
        {
            Db.Execute("delete from sett_mst where ctrl_exc_cd = 'NSE'");
            Db.Execute("delete from " + table);
        }

        bool Upload(string source, TempFolder folder, Ldcommon.ldclasslibrary session)
        {
            // The first record has a time of day and a record_type. The second has active_status 0
            // and an empty record_type.
            string xml = folder.Xml("payin.xml", Tables.Make(
                "date_pay_out:DateTime,pay_out_id,active_status:Int32,record_type,drcr_type,counterparty_id,bo_id,isin,quantity:Int32,settlement_no:Int64,"
                + "dp_id,exchange_count_id,pool_id,isinrate:Double,order_no,trade_id,participantcd:Int64,clientid,relationship:Int32,dp_type,trade_day_1,"
                + "action_type,client_code:Int32,market_type",
                new object[] { new DateTime(2024, 3, 5, 14, 30, 0), "PO1", 1, "R1", "D", "C", "1201090000012345", "INE002A01018", 100, 2024045L,
                    "IN300095", "EX1", "POOL1", 12.5, "ORD1", "TR1", 300095L, "CL01", 2, "N", "TD1", "D", 7, "M" },
                new object[] { new DateTime(2024, 3, 6), "PO2", 0, "", "D", "C", "1201090000054321", "INE009A01021", 40, 2024045L,
                    "IN300095", "EX2", "POOL2", 0.5, "ORD2", "TR2", 300095L, "CL02", 3, "N", "TD2", "C", 8, "M" }));
            // Every record is saved under settlement 2024045. The later 2024-03-08 and 2024-03-09
            // 10:00 dates are the ones expected payout dates fall back to.
            return new DematInsert().SavePayinupload(1, source, session, "", "NSE", "N", 2024045, "NSDL", DateTime.Today, xml, "", 0,
                new LdAddon.ldclasslibrary(), new DateTime(2024, 3, 8), new DateTime(2024, 3, 9, 10, 0, 0), "", 0);
        }

        [Fact]
        public void InsertsTwoRowsPerRecord()
        {
            using (var folder = new TempFolder())
            {
                Ldcommon.ldclasslibrary session = Db.Session();

                Assert.True(Upload("pay_in", folder, session), session.gcErrormessage);

                // The count reports records saved, 2, though four rows are inserted.
                Assert.Equal("00Uploaded  :2", session.gcErrormessage);
                // Ordering by bo_id and then settlement_no1 puts the first record's two rows at
                // indexes 0 and 1.
                DataTable rows = Db.Query("select bo_id, quantity, settlement_no1, transaction_date, dp_type, instruction_isinrate, instruction_isin_rate1,"
                    + " trade_id, order_no, instructiontype, relationship, exchange_count_id, action_type, active_status, direction, expected_payout_date,"
                    + " cursegment_type, cltrefno, depository_participantcode from " + table + " order by bo_id, settlement_no1");
                Assert.Equal(4, rows.Rows.Count);
                // The first row of a record takes settlement 2024045 + 1, dp_type "N", the rate in
                // instruction_isinrate and relationship, direction "P", and an expected payout
                // date equal to date_pay_out with its time dropped.
                Assert.Equal(new object[] { "1201090000012345", 100m, 2024046m, new DateTime(2024, 3, 5), "N", 12.5m, 0m, "TR1", "ORD1", 11m, 2m, "EX1", "P", 1m, "A",
                    new DateTime(2024, 3, 5), "CL01", "PO1", 300095m }, rows.Rows[0].ItemArray);
                // The second row takes settlement + 2 and dp_type "M", with the rate moved to
                // instruction_isin_rate1. trade_day_1, record_type, client_code, counterparty_id
                // and drcr_type fill the columns the first row filled from trade_id, order_no,
                // relationship, exchange_count_id and "P", and the expected payout date is
                // 2024-03-08.
                Assert.Equal(new object[] { "1201090000012345", 100m, 2024047m, new DateTime(2024, 3, 5), "M", 0m, 12.5m, "TD1", "R1", 11m, 7m, "C", "D", 1m, "A",
                    new DateTime(2024, 3, 8), "CL01", "PO1", 0m }, rows.Rows[1].ItemArray);
                // An empty record_type derives the direction ("C": drcr_type differs from counterparty_id) and takes the delivery date.
                Assert.Equal(new object[] { "1201090000054321", 40m, 2024047m, new DateTime(2024, 3, 6), "M", 0m, 0.5m, "TD2", DBNull.Value, 11m, 8m, "C", "C", 0m, "C",
                    new DateTime(2024, 3, 9, 10, 0, 0), "CL02", "PO2", 0m }, rows.Rows[3].ItemArray);
            }
        }

        [Fact]
        public void UnknownSourceIsRefused()
        {
            using (var folder = new TempFolder())
            {
                Ldcommon.ldclasslibrary session = Db.Session();

                Assert.False(Upload("XYZ", folder, session));

                Assert.Equal("wrong Source File", session.gcErrormessage);
                // A refused source leaves the table empty.
                Assert.Equal(0, Db.Query("select * from " + table).Rows.Count);
            }
        }
    }
}
