using System;
using System.Data;
using System.IO;
using Oracle.ManagedDataAccess.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The stand-in database that the test command started, and sessions on it as a caller makes them.</summary>
    static class Db
    {
        public static readonly string Firm = Environment.GetEnvironmentVariable("DEMAT_FIRM") ?? "001";

        public static OracleConnection Open()
        {
            var connection = new OracleConnection(Environment.GetEnvironmentVariable("DEMAT_CONNECTION"));
            connection.Open();
            return connection;
        }

        /// <summary>A fresh common library with an open connection, as the callers make one for each call.</summary>
        public static Ldcommon.ldclasslibrary Session() => new Ldcommon.ldclasslibrary
        {
            gcConn = Open(),
            gcFirmnumber = Firm,
            gcFinancialyear = "2024-2025",
            gcUserid = "U1",
            gcLoginipaddress = "127.0.0.1",
            gcOracledmpdir = Environment.GetEnvironmentVariable("DEMAT_UPLOAD_DIR"),
        };

        /// <summary>An open settlement of the exchange and book type from the day before to the day after today shifted by days.</summary>
        public static void OpenSettlement(string exchange, string booktype, int settlement, int days = 0) =>
            Execute("insert into sett_mst (ctrl_exc_cd, ctrl_cbook_type, sett_no, sett_status, start_date, end_date, ctrl_sett_cd) values (:e, :b, :s, 'N', :f, :t, 10)",
                exchange, booktype, settlement, DateTime.Today.AddDays(days - 1), DateTime.Today.AddDays(days + 1));

        /// <summary>Removes a test's rows from the tables it filled.</summary>
        public static void Delete(params string[] tables)
        {
            foreach (string table in tables) Execute("delete from " + table);
        }

        public static int Execute(string sql, params object[] values)
        {
            using (OracleConnection connection = Open())
            using (var command = new OracleCommand(sql, connection))
            {
                foreach (object value in values) command.Parameters.Add(new OracleParameter("v", value));
                return command.ExecuteNonQuery();
            }
        }

        public static DataTable Query(string sql, params object[] values)
        {
            using (OracleConnection connection = Open())
            {
                var command = new OracleCommand(sql, connection);
                foreach (object value in values) command.Parameters.Add(new OracleParameter("v", value));
                var table = new DataTable();
                new OracleDataAdapter(command).Fill(table);
                return table;
            }
        }
    }

    /// <summary>A temporary folder for a test's input and output files.</summary>
    sealed class TempFolder : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "demat-" + Guid.NewGuid().ToString("N"));

        public TempFolder() { Directory.CreateDirectory(Path); }

        public string File(string name) => System.IO.Path.Combine(Path, name);

        /// <summary>Writes a table as the callers do: XML with its inline schema.</summary>
        public string Xml(string name, DataTable table)
        {
            table.TableName = table.TableName.Length == 0 ? "row" : table.TableName;
            table.WriteXml(File(name), XmlWriteMode.WriteSchema);
            return File(name);
        }

        public void Dispose() { Directory.Delete(Path, true); }
    }

    static class Tables
    {
        /// <summary>A table with the given columns (name or name:type) and rows.</summary>
        public static DataTable Make(string columns, params object[][] rows)
        {
            var table = new DataTable("row");
            foreach (string column in columns.Split(','))
            {
                string[] part = column.Trim().Split(':');
                table.Columns.Add(part[0], part.Length > 1 ? Type.GetType("System." + part[1]) : typeof(string));
            }
            foreach (object[] row in rows) table.Rows.Add(row);
            return table;
        }
    }
}
