using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace test.Extension
{
    /// <summary>
    /// Parameterized SQL from a table's columns: each value is bound as @column.
    /// </summary>
    public static class DataTableExtension
    {
        public static string GetUpdateCommand(this DataTable dataTable, string tableName, string keyColumn)
        {
            var set = dataTable.Columns.Cast<DataColumn>().Where(c => c.ColumnName != keyColumn).Select(c => c.ColumnName + " = @" + c.ColumnName);
            return $"Update {tableName} Set {string.Join(",", set)} Where {keyColumn} = @{keyColumn}";
        }

        public static string GetInsertCommand(this DataTable dataTable, string tableName)
        {
            var names = dataTable.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            return $"Insert Into {tableName} ({string.Join(",", names)}) Values (@{string.Join(",@", names)})";
        }

        /// <summary>
        /// The row's values by column name, DBNull as null.
        /// </summary>
        public static Dictionary<string, object> ToDictionary(this DataRow row)
        {
            return row.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => row.IsNull(c) ? null : row[c]);
        }
    }
}
