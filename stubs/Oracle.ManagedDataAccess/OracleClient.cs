// Stand-in for Oracle's managed data provider (Oracle.ManagedDataAccess.Client): only the members the
// library calls, handing on to MySqlConnector against a MariaDB server run with sql_mode=ORACLE.
// :name binds become MySqlConnector parameters (by position unless BindByName), a stored procedure
// becomes CALL name(...), ArrayBindCount runs the statement once per array element.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Oracle.ManagedDataAccess.Client
{
    public enum OracleDbType { Char, Date, Double, Int16, Int32, NChar, Varchar2 }

    public sealed class OracleConnection : IDisposable
    {
        internal readonly MySqlConnection Inner;
        internal OracleTransaction Active;

        public OracleConnection(string connectionString) { Inner = new MySqlConnection(connectionString); }

        public ConnectionState State => Inner.State;

        public void Open() { OracleException.Run(() => { Inner.Open(); return 0; }); }

        public void Close() { Active = null; Inner.Close(); }

        public void Dispose() { Active = null; Inner.Dispose(); }

        public OracleTransaction BeginTransaction() => Active = new OracleTransaction(this, OracleException.Run(() => Inner.BeginTransaction()));

        public OracleCommand CreateCommand() => new OracleCommand { Connection = this };
    }

    public sealed class OracleTransaction : IDisposable
    {
        private readonly MySqlTransaction inner;

        internal OracleTransaction(OracleConnection connection, MySqlTransaction transaction) { Connection = connection; inner = transaction; }

        /// <summary>The connection while the transaction is open; null once it is committed or rolled back.</summary>
        public OracleConnection Connection { get; private set; }

        internal MySqlTransaction Inner => Connection != null && Connection.Active == this ? inner : null;

        public void Commit() { OracleException.Run(() => { inner.Commit(); return 0; }); End(); }

        public void Rollback() { OracleException.Run(() => { inner.Rollback(); return 0; }); End(); }

        public void Dispose()
        {
            if (Connection != null && Connection.State == ConnectionState.Open) Rollback();
            inner.Dispose();
            End();
        }

        private void End()
        {
            if (Connection != null && Connection.Active == this) Connection.Active = null;
            Connection = null;
        }
    }

    public sealed class OracleParameter : IDisposable
    {
        public OracleParameter(string parameterName, object value) { ParameterName = parameterName; Value = value; }
        public OracleParameter(string parameterName, OracleDbType type) { ParameterName = parameterName; OracleDbType = type; }
        public OracleParameter(string parameterName, OracleDbType type, int size) : this(parameterName, type) { Size = size; }
        public OracleParameter(string parameterName, OracleDbType type, object value, ParameterDirection direction) : this(parameterName, type) { Value = value; Direction = direction; }

        public string ParameterName { get; set; }
        /// <summary>
        /// OracleDbType and Size are kept but never read when binding, which goes only by Value in
        /// Bound; Oracle's provider binds by the declared type and size.
        /// </summary>
        public OracleDbType OracleDbType { get; set; } = OracleDbType.Varchar2;
        public int Size { get; set; }
        /// <summary>
        /// Direction is never read here: an output or return parameter goes into the CALL as an
        /// input and its Value is not set after execution, unlike Oracle's provider, which fills it
        /// in.
        /// </summary>
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public object Value { get; set; }

        public void Dispose() { }

        /// <summary>The value as Oracle takes it: an empty string is NULL, text in the default date format (DD-MON-RR) a date;
        /// with array binding, element i.</summary>
        internal object Bound(int element)
        {
            object value = Value;
            if (element >= 0 && value is Array array && !(value is byte[])) value = array.GetValue(element);
            if (value is string text && DateTime.TryParseExact(text, new[] { "dd-MMM-yy", "dd-MMM-yyyy", "dd/MMM/yy", "dd/MMM/yyyy" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)) return date;
            return value == null || value is string s && s.Length == 0 ? DBNull.Value : value;
        }
    }

    public sealed class OracleParameterCollection : IEnumerable<OracleParameter>
    {
        private readonly List<OracleParameter> items = new List<OracleParameter>();

        public int Count => items.Count;
        public OracleParameter this[int index] => items[index];

        public OracleParameter Add(OracleParameter parameter) { items.Add(parameter); return parameter; }
        public OracleParameter Add(string name, object value) => Add(new OracleParameter(name, value));
        public OracleParameter Add(string name, OracleDbType type) => Add(new OracleParameter(name, type));
        public void AddRange(OracleParameter[] parameters) => items.AddRange(parameters);
        public void Clear() => items.Clear();

        public IEnumerator<OracleParameter> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public sealed class OracleCommand : IDisposable
    {
        public OracleCommand() { }
        public OracleCommand(string commandText, OracleConnection connection) { CommandText = commandText; Connection = connection; }

        public string CommandText { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public OracleConnection Connection { get; set; }
        public OracleTransaction Transaction { get; set; }
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();
        public bool BindByName { get; set; }
        public int ArrayBindCount { get; set; }

        public int ExecuteNonQuery()
        {
            int rows = 0;
            // Array binding here runs one statement per element and adds up the row counts;
            // Oracle's provider sends the whole array in one execution.
            for (int element = 0; element < Math.Max(ArrayBindCount, 1); element++)
            {
                using (MySqlCommand command = Build(ArrayBindCount > 0 ? element : -1))
                    rows += OracleException.Run(() => command.ExecuteNonQuery());
            }
            return rows;
        }

        public void Dispose() { }

        /// <summary>The MySqlConnector command for this text and its binds, on the connection's open transaction.</summary>
        internal MySqlCommand Build(int element)
        {
            var command = new MySqlCommand { Connection = Connection.Inner, Transaction = Connection.Active?.Inner };
            var names = new List<string>();
            if (CommandType == CommandType.StoredProcedure)
            {
                var call = new StringBuilder("CALL " + CommandText.Trim() + "(");
                for (int i = 0; i < Parameters.Count; i++) { call.Append(i == 0 ? "@p0" : ",@p" + i); names.Add("p" + i); }
                command.CommandText = call.Append(")").ToString();
            }
            else
            {
                // RIGHT may name a table in Oracle; MariaDB reserves it, so such a use is quoted.
                command.CommandText = OuterJoins(Regex.Replace(Placeholders(CommandText, names), @"(?i)\b(?:(?<=join\s+)right\b|right(?=\.))", "\"right\""));
            }
            for (int i = 0; i < names.Count; i++)
            {
                OracleParameter parameter = BindByName && CommandType != CommandType.StoredProcedure
                    ? Find(names[i])
                    : i < Parameters.Count ? Parameters[i] : null;
                if (parameter != null && !command.Parameters.Contains("@" + names[i]))
                    command.Parameters.AddWithValue("@" + names[i], parameter.Bound(element));
            }
            return command;
        }

        private OracleParameter Find(string name)
        {
            foreach (OracleParameter parameter in Parameters)
                if (string.Equals((parameter.ParameterName ?? "").TrimStart(':'), name, StringComparison.OrdinalIgnoreCase)) return parameter;
            return null;
        }

        /// <summary>Oracle's outer-join mark, which MariaDB lacks: "and x = alias.col (+)" on a comma-joined table becomes
        /// "left join table alias on x = alias.col" in place of ", table alias".</summary>
        private static string OuterJoins(string sql)
        {
            foreach (Match join in Regex.Matches(sql, @"(?i)\band\s+([\w.]+)\s*=\s*(\w+)\.(\w+)\s*\(\+\)"))
            {
                string alias = join.Groups[2].Value;
                sql = new Regex(@",\s*([\w.]+)\s+" + alias + @"\b").Replace(sql.Replace(join.Value, ""),
                    " left join $1 " + alias + " on " + join.Groups[1].Value + " = " + alias + "." + join.Groups[3].Value, 1);
            }
            return sql;
        }

        /// <summary>Rewrites each :name outside quotes and comments as @name (by name) or @pN (by position).</summary>
        private string Placeholders(string sql, List<string> names)
        {
            var text = new StringBuilder();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int end = i + 1;
                if (c == '\'' || c == '"')
                {
                    end = sql.IndexOf(c, i + 1);
                    end = end < 0 ? sql.Length : end + 1;
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    end = sql.IndexOf('\n', i);
                    end = end < 0 ? sql.Length : end;
                }
                else if (c == ':' && i + 1 < sql.Length && (char.IsLetterOrDigit(sql[i + 1]) || sql[i + 1] == '_'))
                {
                    while (end < sql.Length && (char.IsLetterOrDigit(sql[end]) || sql[end] == '_')) end++;
                    string name = BindByName ? sql.Substring(i + 1, end - i - 1) : "p" + names.Count;
                    names.Add(name);
                    text.Append('@').Append(name);
                    i = end;
                    continue;
                }
                text.Append(sql, i, end - i);
                i = end;
            }
            return text.ToString();
        }
    }

    public sealed class OracleDataAdapter : IDisposable
    {
        public OracleDataAdapter(OracleCommand selectCommand) { SelectCommand = selectCommand; }
        public OracleDataAdapter(string selectCommandText, OracleConnection selectConnection) : this(new OracleCommand(selectCommandText, selectConnection)) { }

        public OracleCommand SelectCommand { get; set; }

        /// <summary>Adds the result's rows to the table as Oracle returns them: numbers as Decimal, untyped NULL columns as text.</summary>
        public int Fill(DataTable dataTable)
        {
            var result = new DataTable();
            using (MySqlCommand command = SelectCommand.Build(-1))
            using (var adapter = new MySqlDataAdapter(command))
                OracleException.Run(() => adapter.Fill(result));
            foreach (DataColumn column in result.Columns)
            {
                if (dataTable.Columns.Contains(column.ColumnName)) continue;
                TypeCode code = Type.GetTypeCode(column.DataType);
                dataTable.Columns.Add(column.ColumnName, code >= TypeCode.SByte && code <= TypeCode.Decimal ? typeof(decimal)
                    : code == TypeCode.Object ? typeof(string) : column.DataType);
            }
            foreach (DataRow row in result.Rows)
            {
                DataRow added = dataTable.NewRow();
                foreach (DataColumn column in result.Columns) added[column.ColumnName] = row[column];
                dataTable.Rows.Add(added);
                added.AcceptChanges();
            }
            return result.Rows.Count;
        }

        public void Dispose() { }
    }

    public sealed class OracleException : DbException
    {
        /// <summary>
        /// Number holds the MariaDB error number that MySqlConnector reports, not the ORA- number
        /// Oracle's provider gives, so a check for an Oracle number such as 1 for a duplicate key
        /// does not match here.
        /// </summary>
        private OracleException(MySqlException error) : base(error.Message, error) { Number = error.Number; }

        /// <summary>The server's error number.</summary>
        public int Number { get; }

        internal static T Run<T>(Func<T> action)
        {
            try { return action(); }
            catch (MySqlException error) { throw new OracleException(error); }
        }
    }
}

namespace Oracle.ManagedDataAccess.Types
{
    /// <summary>Keeps the namespace, which the library names in a using line only.</summary>
    internal static class NamespaceMarker { }
}
