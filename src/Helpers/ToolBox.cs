/*
 * Static helpers: local IPv4 lookup, an MD5 hex code, a periodic garbage-collection loop, and SQL
 * Server access. Each query helper opens its own SqlConnection from
 * ConnectionInfo.BuildConnectionString, runs the given text with no command timeout, and closes
 * the connection. RunTask fills a DataTable and maps its rows to T through a JSON round trip in
 * Builder, while RunTaskExecuteScalar converts the first cell to T. Both run on the thread pool
 * via Task.Run. RunTaskExecuteNonQuery runs synchronously on the caller's thread. Database
 * exceptions are not caught here and reach the caller.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceAPI.Elvinix.Helpers
{
    public static class ToolBox
    {
        public static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            var ip = "";
            foreach (var item in host.AddressList)
            {
                if (item.AddressFamily == AddressFamily.InterNetwork)
                {
                    ip = item.ToString();
                }
            }
            if (ip == string.Empty)
            {
                throw new Exception("No network adapters with an IPv4 address in the system!");
            }
            return ip;
        }
        /// <summary>
        /// Returns the MD5 of the UTF-8 bytes of Code as 32 lowercase hex characters. BitConverter
        /// gives "AB-CD-…", and Replace plus ToLower turn that into "abcd…".
        /// </summary>
        internal static string ReturnActivationCode(string Code)
        {
            var encoding = new UTF8Encoding();
            byte[] md5Bytes = encoding.GetBytes(Code);
            var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            var hash = md5.ComputeHash(md5Bytes);
            var res = BitConverter.ToString(hash).Replace("-", String.Empty).ToLower();
            return res;
        }
        /// <summary>
        /// Never returns: the calling thread is blocked for good, starting a new collection thread
        /// every 60 seconds.
        /// </summary>
        public static void ClearRam()
        {
            while (true)
            {
                var thread = new Thread(delegate ()
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                });
                // A background thread does not keep the process alive at shutdown.
                thread.IsBackground = true;
                thread.Priority = ThreadPriority.Normal;
                thread.Start();
                Thread.Sleep(60000);
            }
        }
        /// <summary>
        /// Newtonsoft writes a DataTable as an array of objects keyed by column name, and these are
        /// read back into T by property name. Columns with no matching property are ignored, and
        /// properties with no column keep their defaults. An empty table yields an empty list.
        /// </summary>
        public static List<T> Builder<T>(DataTable DataTable)
        {
            var dt = JsonConvert.SerializeObject(DataTable, Formatting.Indented);
            var retval = JsonConvert.DeserializeObject<List<T>>(dt);
            return retval;
        }

        /// <summary>
        /// اجرای یک دستور بطور مجازی
        /// </summary>
        public static Task<List<T>> RunTask<T>(string Query)
        {
            // Exceptions from the query are stored in the returned task and surface when it is
            // awaited.
            return Task.Run(() =>
            {
                var _DataTable = ExecQuery(Query);
                return Builder<T>(_DataTable);
            });
        }
        public static Task<T> RunTaskExecuteScalar<T>(string Query)
        {
            return Task.Run(() =>
            {
                var back = ExecuteScalar(Query);
                // A value already of type T is returned as is; otherwise Convert.ChangeType
                // converts it, e.g. an int count to long.
                if (back is T variable)
                    return variable;
                return (T)Convert.ChangeType(back, typeof(T));
            });
        }



        /// <summary>
        /// Returns true after the command runs; a failure throws instead of returning false.
        /// </summary>
        public static bool RunTaskExecuteNonQuery(string Query)
        {
            return ExecuteNonQuery(Query);
        }
        private static DataTable ExecQuery(string Query)
        {
            var _DataTable = new DataTable();
            using (SqlConnection Sql = new SqlConnection(ConnectionInfo.BuildConnectionString()))
            {
                Sql.Open();
                var command = new SqlCommand
                {
                    Connection = Sql,
                    CommandText = Query,
                    CommandTimeout = 0
                };
                SqlDataAdapter adptr = new SqlDataAdapter(command);
                // The connection is already open, so Fill leaves it open, and the using block
                // closes it.
                adptr.Fill(_DataTable);
            }
            return _DataTable;
        }
        private static object ExecuteScalar(string Query)
        {

            using (SqlConnection Sql = new SqlConnection(ConnectionInfo.BuildConnectionString()))
            {
                Sql.Open();
                var command = new SqlCommand
                {
                    Connection = Sql,
                    CommandText = Query,
                    CommandTimeout = 0
                };
                // ExecuteScalar gives the first column of the first row, or null when the query
                // returns no rows.
                return command.ExecuteScalar();
            }
        }
        private static bool ExecuteNonQuery(string BaseQuery)
        {


            using (SqlConnection Sql = new SqlConnection(ConnectionInfo.BuildConnectionString()))
            {
                Sql.Open();
                var command = new SqlCommand
                {
                    Connection = Sql,
                    CommandText = BaseQuery,
                    CommandTimeout = 0
                };
                // The affected-row count is discarded.
                command.ExecuteNonQuery();
                return true;
            }
        }

    }
}
