// Stand-in for SQL Server, for development and tests on machines that have none: it speaks the
// part of TDS that System.Data.SqlClient uses and keeps the tables in SQLite.
using System;
using System.IO;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>
        /// Arguments: the port to listen on (127.0.0.1), then optionally the seed file of terminals.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
            string seed = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "terminals.json");
            using var server = Start(port, seed);
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Creates the schema from Schema.sql, seeds the terminals and starts listening.
        /// </summary>
        public static TdsServer Start(int port, string seedFile)
        {
            var database = new TSqlRunner();
            var schema = database.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
            if (schema.Error != null)
                throw new InvalidOperationException("Schema.sql: " + schema.Error);
            database.InsertRows("TerminalElvinix", File.ReadAllText(seedFile));
            return new TdsServer(database, port);
        }
    }
}
