/*
 * Contract each benchmarked data-access client implements, letting DboPerformanceTest run
 * identical timed steps against any of them.
 */
using System.Collections.Generic;
using System.Data;

namespace test.Tester
{
    public interface ITester
    {
        DataTable GetDataTable(string sql);
        void Execute(string sql, Dictionary<string, object> param);
        void Insert(string sql, DataTable dataTable);
        void Update(string sql, DataTable dataTable);
        void Delete(List<int> ids);
    } 
}
