/*
 * Implements ITester over a DbDapper built from the "test" connection string, with each row's
 * values turned into DynamicParameters keyed by column name.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using Dapper;
using test.DBO;
using test.Extension;

namespace test.Tester
{
    /// <summary>
    /// Dapper, through DbDapper.
    /// </summary>
    public class TDapper : ITester
    {
        readonly DbDapper db = new DbDapper(ConfigurationManager.ConnectionStrings["test"].ConnectionString);

        public DataTable GetDataTable(string sql)
        {
            return db.GetDataTable(sql);
        }

        public void Execute(string sql, Dictionary<string, object> param)
        {
            db.Execute(sql, new DynamicParameters(param));
        }

        public void Insert(string sql, DataTable dataTable)
        {
            // Dapper runs the command once for each parameter object.
            db.Execute(sql, dataTable.Rows.Cast<DataRow>().Select(row => new DynamicParameters(row.ToDictionary())).ToList());
        }

        /// <summary>
        /// Update takes Insert's path, running the given SQL once per row, so the SQL alone decides
        /// whether rows are inserted or updated.
        /// </summary>
        public void Update(string sql, DataTable dataTable)
        {
            Insert(sql, dataTable);
        }

        public void Delete(List<int> ids)
        {
            // The whole id list is bound as @ids in a single command, whereas the other testers
            // send one command per id.
            db.Execute("Delete From OrderStyleBOM Where ID in @ids", new { ids });
        }
    }
}
