/*
 * Times a fixed series of database steps against whichever ITester it is given and records each
 * step's elapsed milliseconds, keyed by a label, in a dictionary exposed through Result. Test1
 * updates one row by UID, reads 5000 rows, reads 100 rows ordered by ID and writes them back with
 * an update command built from the larger table, then gives those 100 rows fresh UIDs and inserts
 * them.
 */
using test.DBO;
using test.Extension;
using test.Tester;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Threading;
using Dapper;

namespace test.Cases
{
    public class DboPerformanceTest
    {
        public void RunDapper()
        {
            Test1(new TDapper());
        }
        public void RunFluentData()
        {
            Test1(new TFluentData());
        }
        public void RunSqlHelper()
        {
            Test1(new TSqlHelper());
        }

        Dictionary<string, double> dicTimes = new Dictionary<string, double>();
        public void Test1(ITester tester)
        {
            // Clearing first means Result only ever holds the latest run's timings.
            dicTimes.Clear();

            try
            {
                TimeWatch timeWatch = TimeWatch.Start();

                //更新1条
                var sql = "Update OrderStyleBOM Set SubmitDate = @SubmitDate,LastModifiedMemo = @LastModifiedMemo,Remark = @Remark Where UID = @UID";
                var p = new Dictionary<string, object>
                {
                    { "SubmitDate", DateTime.Now },
                    { "LastModifiedMemo", "更新测试" },
                    { "UID", Guid.Parse("F25701F7-D877-46CB-986D-991090168B97")},
                    { "Remark", null }
                };
                tester.Execute(sql, p);
                ShowTestTime($"更新1条记录,{Thread.CurrentThread.ManagedThreadId}", timeWatch);

                //查询5000条
                DataTable dataTable = tester.GetDataTable("Select top(5000) * From OrderStyleBOM");
                ShowTestTime("查询5000条记录", timeWatch);

                //更新100条
                DataTable dtHundred = tester.GetDataTable("Select top(100) * From OrderStyleBOM order by ID");

                // The update command is derived from the 5000-row table's schema; it matches
                // dtHundred only because both select every column from the same table.
                var updateSql = dataTable.GetUpdateCommand("OrderStyleBOM", "UID");

                tester.Update(updateSql, dtHundred);
                ShowTestTime("更新100条记录", timeWatch);

                //插入100条 
                foreach (DataRow dr in dtHundred.Rows)
                    dr["UID"] = Guid.NewGuid(); //需要用不同的UID

                tester.Insert(dtHundred.GetInsertCommand("OrderStyleBOM"), dtHundred);
                ShowTestTime("插入100条记录", timeWatch);
            }
            catch
            {
                // The bare rethrow keeps the original stack; on failure dicTimes keeps only the
                // steps that finished before it.
                throw;
            }
        }

        private void ShowTestTime(string text, TimeWatch timeWatch)
        {
            // Add throws on a repeated label, so each step in one run needs a distinct text.
            dicTimes.Add(text, timeWatch.TimeSpan.TotalMilliseconds);

            timeWatch.ShowLog(text, true);
        }


        /// <summary>
        /// Returns the live dictionary rather than a copy, so a later Test1 call empties what a
        /// caller is holding.
        /// </summary>
        public Dictionary<string, double> Result
        {
            get
            {
                return dicTimes;
            }
        }
    }
}
