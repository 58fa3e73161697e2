using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ScaleStandIn;
using ServiceAPI.Elvinix.Helpers;
using SqlServerStandIn;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceAPI.Tests
{
    /// <summary>
    /// Links every class marked [Collection("Service")] to a single shared ServiceFixture.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// One service for the whole run, as the program starts it, on the SQL Server stand-in seeded
    /// with the README's terminals (on free ports), and a scale stand-in for each active terminal.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Maps an IP to its port for terminals added by StartTerminalWithoutScale, so each one is
        /// added and started only once.
        /// </summary>
        private readonly Dictionary<string, int> startedTerminals = new Dictionary<string, int>();

        public TdsServer Sql { get; }
        public WebApplicationFactory<Program> Factory { get; }
        public HttpClient Http { get; }
        public IConfiguration Configuration { get; }
        /// <summary>
        /// One port per row of terminals.json, given out in order, so the file may hold at most
        /// three rows.
        /// </summary>
        public int[] Ports { get; } = { FreePort(), FreePort(), FreePort() };
        /// <summary>
        /// Only invoice 1 is unread, so it alone is fetched on connect; the others are fetched only
        /// on request. Invoice 6's second item has a 60-character product code.
        /// </summary>
        public Scale Scale1 { get; } = new Scale("1", new List<Invoice>
        {
            Invoice("1", "150000", "0", false, ("90000", "11"), ("60000", "12")),
            Invoice("2", "45000", "0", true, ("45000", "11")),
            Invoice("3", "99000", "0", true, ("30000", "12")),
            Invoice("4", "50000", "5000", true, ("45000", "11")),
            Invoice("5", "40000", "5000", true, ("45000", "11")),
            Invoice("6", "2000", "0", true, ("1000", "11"), ("1000", new string('7', 60)))
        });
        public Scale Scale2 { get; } = new Scale("2", new List<Invoice>
        {
            Invoice("1", "20000", "0", false, ("20000", "14")),
            Invoice("2", "35000", "0", true, ("35000", "15"))
        });

        public ServiceFixture()
        {
            var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "terminals.json"))).AsArray();
            for (int i = 0; i < seed.Count; i++)
                seed[i]["TerminalPort"] = Ports[i];
            string seedFile = Path.GetTempFileName();
            File.WriteAllText(seedFile, seed.ToJsonString());
            Sql = SqlServerStandIn.Program.Start(0, seedFile);

            // A double underscore in an environment variable name becomes the ':' section
            // separator in ASP.NET Core configuration, so this sets ConnectionInfo:Server.
            Environment.SetEnvironmentVariable("ConnectionInfo__Server", "127.0.0.1," + Sql.Port);
            Environment.SetEnvironmentVariable("ConnectionInfo__Port", FreePort().ToString());
            Factory = new WebApplicationFactory<Program>();
            Http = Factory.CreateClient();
            Configuration = Factory.Services.GetRequiredService<IConfiguration>();

            // Taken before both connects, so each WaitForDrain finds the I206 of its own
            // connection.
            var since = DateTime.Now;
            Connect(Scale1, "127.0.0.1", Ports[0]);
            Connect(Scale2, "127.0.0.2", Ports[1]);
            WaitForDrain(Scale1, since);
            WaitForDrain(Scale2, since);
        }

        public static Invoice Invoice(string memoryNumber, string sumTotal, string off, bool read, params (string Price, string Code)[] items)
        {
            return new Invoice
            {
                MemoryNumber = memoryNumber, Time = "0930", Date = "261214", Cashier = "1", Number = "10" + memoryNumber,
                SumTotal = sumTotal, Tax = "0", Off = off, SumAll = sumTotal, Read = read,
                Items = items.Select((item, i) => new InvoiceItem
                {
                    MemoryNumber = (i + 1).ToString(), WeightOrCount = "1", UnitPrice = item.Price, Price = item.Price, ProductCode = item.Code
                }).ToList()
            };
        }

        public static int FreePort()
        {
            // Port 0 makes the OS choose a free port. The listener is stopped at once and only the
            // number is kept.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Whether something listens on the port, read from the kernel's socket table.
        /// </summary>
        public static bool IsListening(int port)
        {
            // Each row of the table holds the local address as hex IP:port in field 1 and the
            // state in field 3, where 0A is TCP_LISTEN. A local address of 0100007F:1F90 gives
            // port 8080. Only IPv4 sockets appear in this table.
            return File.ReadLines("/proc/net/tcp").Skip(1)
                .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Any(f => f[3] == "0A" && Convert.ToInt32(f[1].Split(':')[1], 16) == port);
        }

        /// <summary>
        /// Connects once the terminal's listener is up.
        /// </summary>
        public static void Connect(Scale scale, string address, int port)
        {
            // Retries every 100 ms while the connection fails. On the 101st failure the filter no
            // longer matches and the SocketException propagates, after about 10 s.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    scale.Connect(address, port);
                    return;
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// The service drains unread invoices on connect until an I206 goes unanswered, then waits
        /// out that request's 6 s; commands sent before then would share its replies.
        /// </summary>
        public static void WaitForDrain(Scale scale, DateTime since)
        {
            Until(() => scale.Received.Any(f => f.At >= since && f.Code == "206" && !f.Answered), 20000);
            var last = scale.Received.Last(f => f.Code == "206" && !f.Answered).At;
            // Sleeps until 6.5 s after the last unanswered 206, the 6 s timeout plus half a
            // second; if that moment is already past, it does not sleep. For a 206 sent 2 s ago,
            // the sleep is 4.5 s.
            Thread.Sleep(last.AddMilliseconds(6500) - DateTime.Now is var wait && wait > TimeSpan.Zero ? wait : TimeSpan.Zero);
        }

        public static void Until(Func<bool> condition, int milliseconds = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                // Polls every 50 ms and fails the test with "timed out" once the deadline has
                // passed.
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Adds an active terminal of company 1 with no scale and starts it through the Start
        /// endpoint; returns its port.
        /// </summary>
        public async Task<int> StartTerminalWithoutScale(string ip)
        {
            if (!startedTerminals.TryGetValue(ip, out int port))
            {
                port = AddTerminal(ip, active: true);
                (await Http.GetAsync("/api/Calmenia/Start")).EnsureSuccessStatusCode();
                startedTerminals[ip] = port;
            }
            return port;
        }

        public int AddTerminal(string ip, bool active)
        {
            int port = FreePort();
            var row = new JsonArray(new JsonObject
            {
                ["TerminalCompanyName"] = "Calmenia", ["TerminalName"] = ip, ["ElvinixName"] = ip.Split('.').Last(),
                ["TerminalPort"] = port, ["TerminalIP"] = ip, ["ElvinixCompanyID"] = 1, ["Active"] = active ? 1 : 0
            });
            Sql.Database.InsertRows("TerminalElvinix", row.ToJsonString());
            return port;
        }

        public Task<HttpResponseMessage> Post(string path, object body)
        {
            return Http.PostAsJsonAsync("/api/Calmenia/" + path, body);
        }

        public static async Task<List<Dictionary<string, string>>> Table(string table)
        {
            return await ToolBox.RunTask<Dictionary<string, string>>("select * from " + table);
        }

        public void Dispose()
        {
            Scale1.Close();
            Scale2.Close();
            Factory.Dispose();
            Sql.Dispose();
        }
    }
}
