/*
 * Keeps one SQLite connection open from construction until Close and runs queries and
 * parameterized inserts over it. Every command is created on that shared connection and disposed
 * after use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace cymeDex.XTV
{
    /// <summary>
    /// An open connection to a SQLite database file. Integer columns come back as Int64.
    /// </summary>
    public class SQLiteDatabase
    {
        private readonly SqliteConnection _connection;

        public SQLiteDatabase(string fileName)
        {
            _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = fileName }.ToString());
            _connection.Open();
        }

        public DataTable GetDataTable(string sql)
        {
            // The command and reader are disposed before returning, but the filled DataTable stays
            // usable because Load has already copied all rows into it.
            using (var command = new SqliteCommand(sql, _connection))
            using (var reader = command.ExecuteReader())
            {
                var table = new DataTable();
                table.Load(reader);
                return table;
            }
        }

        /// <summary>
        /// Inserts one row; the values go in as parameters.
        /// </summary>
        public void Insert(string tableName, Dictionary<string, string> data)
        {
            var names = data.Keys.ToList();
            // For keys Name and Size this builds INSERT INTO T (Name, Size) VALUES (@p0, @p1);
            // parameter numbers follow key order, so names[i] and @p+i always line up.
            var sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", tableName, string.Join(", ", names),
                string.Join(", ", names.Select((name, i) => "@p" + i)));
            using (var command = new SqliteCommand(sql, _connection))
            {
                for (int i = 0; i < names.Count; i++)
                    command.Parameters.AddWithValue("@p" + i, (object)data[names[i]] ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
        }

        public void Close()
        {
            _connection.Close();
        }
    }
}
