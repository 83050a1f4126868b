/*
 * Implements ITester over a DbFluentData built from the "test" connection string, with rows moved
 * as dictionaries keyed by column name.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using test.DBO;
using test.Extension;

namespace test.Tester
{
    /// <summary>
    /// FluentData, through DbFluentData.
    /// </summary>
    public class TFluentData : ITester
    {
        readonly DbFluentData db = new DbFluentData(ConfigurationManager.ConnectionStrings["test"].ConnectionString);

        public DataTable GetDataTable(string sql)
        {
            var dataTable = new DataTable();
            // The foreach casts each returned row to IDictionary<string, object>. The first row
            // fixes the columns, all of type object, so an empty result gives a table with no
            // columns.
            foreach (IDictionary<string, object> row in db.SelectMany<dynamic>(sql))
            {
                if (dataTable.Columns.Count == 0)
                {
                    foreach (var name in row.Keys) dataTable.Columns.Add(name, typeof(object));
                }
                // Null becomes DBNull.Value, the value DataRow uses for a missing value. Values
                // are placed by position, so each row must list them in the order of the first
                // row's keys.
                dataTable.Rows.Add(row.Values.Select(v => v ?? DBNull.Value).ToArray());
            }
            return dataTable;
        }

        public void Execute(string sql, Dictionary<string, object> param)
        {
            db.Execute(sql, param);
        }

        public void Insert(string sql, DataTable dataTable)
        {
            db.Execute(sql, dataTable.Rows.Cast<DataRow>().Select(row => row.ToDictionary()));
        }

        public void Update(string sql, DataTable dataTable)
        {
            Insert(sql, dataTable);
        }

        public void Delete(List<int> ids)
        {
            // Sends one command per id, each id bound as @ID.
            db.Execute("Delete From OrderStyleBOM Where ID = @ID", ids.Select(id => new Dictionary<string, object> { { "ID", id } }));
        }
    }
}
