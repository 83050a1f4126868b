/*
 * Implements ITester directly over System.Data.SqlClient. Reads fill a DataTable through
 * SqlDataAdapter, and every write goes through the private Execute, which opens one connection and
 * runs the SQL once for each dictionary of values. Each key becomes a parameter named @key,
 * matching the @column names of the SQL built from a table's columns.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using test.Extension;

namespace test.Tester
{
    /// <summary>
    /// Plain ADO.NET: SqlConnection, SqlCommand and SqlDataAdapter.
    /// </summary>
    public class TSqlHelper : ITester
    {
        readonly string connectionString = ConfigurationManager.ConnectionStrings["test"].ConnectionString;

        public DataTable GetDataTable(string sql)
        {
            var dataTable = new DataTable();
            // Given a connection string, the adapter opens and closes its own connection around
            // Fill.
            using (var adapter = new SqlDataAdapter(sql, connectionString))
            {
                adapter.Fill(dataTable);
            }
            return dataTable;
        }

        public void Execute(string sql, Dictionary<string, object> param)
        {
            // Wrapping the one dictionary in an array lets a single command and a batch share one
            // path.
            Execute(sql, new[] { param });
        }

        /// <summary>
        /// Runs the command once for each set of values, on one connection.
        /// </summary>
        private void Execute(string sql, IEnumerable<Dictionary<string, object>> values)
        {
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                foreach (var param in values)
                {
                    // A fresh command per set of values keeps one row's parameters out of the
                    // next. There is no transaction, so a failure partway leaves the earlier rows
                    // written.
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        foreach (var pair in param)
                        {
                            // AddWithValue infers the SQL type from the .NET value; a null value
                            // would leave the parameter unsupplied, so it is sent as DBNull.Value.
                            cmd.Parameters.AddWithValue("@" + pair.Key, pair.Value ?? DBNull.Value);
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        public void Insert(string sql, DataTable dataTable)
        {
            Execute(sql, dataTable.Rows.Cast<DataRow>().Select(row => row.ToDictionary()));
        }

        public void Update(string sql, DataTable dataTable)
        {
            Insert(sql, dataTable);
        }

        public void Delete(List<int> ids)
        {
            Execute("Delete From OrderStyleBOM Where ID = @ID", ids.Select(id => new Dictionary<string, object> { { "ID", id } }));
        }
    }
}
