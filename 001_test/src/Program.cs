using System;
using test.Cases;

namespace test
{
    public class Program
    {
        /// <summary>
        /// Times the same steps through Dapper, FluentData and plain ADO.NET in turn.
        /// </summary>
        public static void Main(string[] args)
        {
            var performanceTest = new DboPerformanceTest();
            Console.WriteLine("Dapper");
            performanceTest.RunDapper();
            Console.WriteLine("FluentData");
            performanceTest.RunFluentData();
            Console.WriteLine("SqlHelper");
            performanceTest.RunSqlHelper();
        }
    }
}
