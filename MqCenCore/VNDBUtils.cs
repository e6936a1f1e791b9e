using Mono.Data.Sqlite;
using MqCenCore;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace VNDBUtils
{
    /// <summary>
    /// The product's database, an SQLite file. Values are passed as parameters @p0, @p1, ...
    /// </summary>
    public class VNDataStore
    {
        /// <summary>
        /// The stores a project can read from.
        /// </summary>
        public enum DataStoreType
        {
            Projects
        }

        private SqliteConnection _connection;

        public VNDataStore(string databaseFile)
        {
            _connection = new SqliteConnection("Data Source=" + databaseFile);
            _connection.Open();
        }

        public object ExecuteScalar(string sql, params object[] values)
        {
            using (SqliteCommand command = CreateCommand(sql, values))
            {
                return command.ExecuteScalar();
            }
        }

        public int ExecuteNonQuery(string sql, params object[] values)
        {
            using (SqliteCommand command = CreateCommand(sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        public DataTable ExecuteTable(string sql, params object[] values)
        {
            DataTable table = new DataTable();
            using (SqliteCommand command = CreateCommand(sql, values))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                table.Load(reader);
            }
            return table;
        }

        public void Close()
        {
            _connection.Close();
        }

        private SqliteCommand CreateCommand(string sql, object[] values)
        {
            SqliteCommand command = new SqliteCommand(sql, _connection);
            for (int i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }
            return command;
        }
    }

    /// <summary>
    /// Collects the conditions of a WHERE clause.
    /// </summary>
    public class SQLStatementBuilder
    {
        private List<string> _conditions = new List<string>();

        public void AddCondition_IsNull(string column)
        {
            _conditions.Add("[" + column + "] IS NULL");
        }

        public string WhereClause
        {
            get { return _conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", _conditions); }
        }
    }

    /// <summary>
    /// The records of one project.
    /// </summary>
    public class DtsRecordCollection
    {
        private VNProject _project;

        public DtsRecordCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// Returns the IDs of the project's records that meet the builder's conditions.
        /// </summary>
        public int[] GetIDs(SQLStatementBuilder builder)
        {
            string strSQL = "SELECT nID FROM (SELECT * FROM tblRecord WHERE nProjectID = @p0)" + builder.WhereClause;
            DataTable table = _project.Session.DataStore.ExecuteTable(strSQL, _project.ID);
            return table.Rows.Cast<DataRow>().Select(r => System.Convert.ToInt32(r["nID"])).ToArray();
        }
    }

    /// <summary>
    /// Reads columns of a row that may not have them.
    /// </summary>
    public static class VNDataRow
    {
        public static bool ColumnExists(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column);
        }

        /// <summary>
        /// Returns the column's value as text, or an empty string when the row has no such column.
        /// </summary>
        public static string Get(DataRow row, string column)
        {
            return ColumnExists(row, column) ? MqUtilsNET.MqCenUtils.IfNull(row[column]) : "";
        }
    }
}
