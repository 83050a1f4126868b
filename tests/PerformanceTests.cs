/*
 * Runs DboPerformanceTest through each of its three data-access paths, and each ITester's Delete,
 * against OrderStyleBOM. StandIn starts the server on a background thread and polls its port, and
 * DatabaseCollection shares one StandIn across every test class in the collection. CheckRun resets
 * a known row and counts rows before a run. After the run it checks that the row was rewritten,
 * that 100 rows were added and what keys the run recorded.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using test.Cases;
using test.DBO;
using test.Tester;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The SQL Server stand-in from stubs/SqlServer, started in this process on the port that
    /// 001_test's App.config names, seeded with the program's schema and the tables of Items.sql.
    /// </summary>
    public class StandIn
    {
        /// <summary>
        /// Static, so DboTests can open its DbFluentData with it without holding a StandIn.
        /// </summary>
        public static readonly string ConnectionString = ConfigurationManager.ConnectionStrings["test"].ConnectionString;
        public readonly DbDapper Db = new DbDapper(ConnectionString);

        public StandIn()
        {
            var schema = Path.Combine(AppContext.BaseDirectory, "OrderStyleBOM.sql");
            var items = Path.Combine(AppContext.BaseDirectory, "Items.sql");
            // A background thread does not keep the test process alive once the tests finish.
            new Thread(() => SqlServer.Program.Main(new[] { "1433", schema, items })) { IsBackground = true }.Start();
            // Polls up to 100 times, 200 ms apart (about 20 s), and returns at the first accepted
            // connection. If none succeeds the constructor still returns and later queries fail.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 1433)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(200);
                }
            }
        }
    }

    /// <summary>
    /// Through ICollectionFixture, xUnit creates one StandIn and injects it into every class marked
    /// with this collection.
    /// </summary>
    [CollectionDefinition("database")]
    public class DatabaseCollection : ICollectionFixture<StandIn>
    {
    }

    [Collection("database")]
    public class PerformanceTests
    {
        readonly DbDapper db;

        public PerformanceTests(StandIn standIn)
        {
            db = standIn.Db;
        }

        [Fact]
        public void RunDapper()
        {
            CheckRun(performanceTest => performanceTest.RunDapper());
        }

        [Fact]
        public void RunFluentData()
        {
            CheckRun(performanceTest => performanceTest.RunFluentData());
        }

        [Fact]
        public void RunSqlHelper()
        {
            CheckRun(performanceTest => performanceTest.RunSqlHelper());
        }

        void CheckRun(Action<DboPerformanceTest> run)
        {
            // Resetting the memo first means the check after the run can pass only if the run
            // itself wrote the value.
            db.Execute("Update OrderStyleBOM Set LastModifiedMemo = 'before' Where UID = 'F25701F7-D877-46CB-986D-991090168B97'");
            int before = db.ExecuteScalar<int>("select count(*) from OrderStyleBOM");
            var performanceTest = new DboPerformanceTest();
            run(performanceTest);

            Assert.Equal("更新测试", db.ExecuteScalar<string>("select LastModifiedMemo from OrderStyleBOM where UID = @UID", new { UID = Guid.Parse("F25701F7-D877-46CB-986D-991090168B97") }));
            Assert.Equal(before + 100, db.ExecuteScalar<int>("select count(*) from OrderStyleBOM"));
            // Keys 1 to 3 must equal fixed texts; key 0 is matched only by its prefix because more
            // text follows the comma.
            Assert.Equal(new[] { "查询5000条记录", "更新100条记录", "插入100条记录" }, new List<string>(performanceTest.Result.Keys).GetRange(1, 3));
            Assert.StartsWith("更新1条记录,", new List<string>(performanceTest.Result.Keys)[0]);
        }

        [Fact]
        public void DeleteByIds()
        {
            foreach (ITester tester in new ITester[] { new TDapper(), new TFluentData(), new TSqlHelper() })
            {
                // Each tester gets three fresh rows with the same IDs, and the cleanup below
                // clears them before the next tester.
                db.Execute("insert into OrderStyleBOM (ID, UID) values (90001, @a), (90002, @b), (90003, @c)", new { a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid() });
                tester.Delete(new List<int> { 90001, 90003 });
                Assert.Equal(new[] { 90002 }, db.Query<int>("select ID from OrderStyleBOM where ID > 90000"));
                db.Execute("delete from OrderStyleBOM where ID > 90000");
            }
        }
    }
}
