using System;
using System.Diagnostics;

namespace test.Extension
{
    /// <summary>
    /// Times the steps of a run: TimeSpan is the time since the start or the last restart.
    /// </summary>
    public class TimeWatch
    {
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public static TimeWatch Start()
        {
            return new TimeWatch();
        }

        public TimeSpan TimeSpan
        {
            get
            {
                return stopwatch.Elapsed;
            }
        }

        /// <summary>
        /// Prints the label and the elapsed milliseconds; restart starts the next step at zero.
        /// </summary>
        public void ShowLog(string text, bool restart)
        {
            Console.WriteLine("{0}: {1:F1} ms", text, TimeSpan.TotalMilliseconds);
            if (restart) stopwatch.Restart();
        }
    }
}
