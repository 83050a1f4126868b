using System;
using SoftUpdater.Core;

namespace Example
{
    /// <summary>
    /// Usage: Example folder url. Builds the folder's version list, loads it back and compares it
    /// with the list the update server at url holds.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = new FileVersionListBuilder();
            builder.Build(args[0]);
            var local = builder.LoadLocal(args[0]);
            var server = builder.LoadServer(args[1]);
            Console.WriteLine("local: {0}, server: {1}, {2}", local.List.Count, server.List.Count, local.Equals(server) ? "equal" : "different");
        }
    }
}
