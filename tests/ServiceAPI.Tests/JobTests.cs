using ServiceAPI.Elvinix.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ServiceAPI.Tests
{
    /// <summary>
    /// CalmeniaController's jobs through the running service and the scale stand-ins.
    /// </summary>
    [Collection("Service")]
    public class JobTests
    {
        private readonly ServiceFixture service;

        public JobTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// This anonymous body names the scale and its terminal IP, which is all the status and
        /// invoice endpoints here are given.
        /// </summary>
        private static object Terminal(string name, string ip) => new { ElvinixName = name, TerminalIP = ip };

        /// <summary>
        /// Each product's Code is "7" plus its memory and its BarCode is "20" plus its memory;
        /// memory "4" gives Code "74" and BarCode "204". ScaleName repeats the scale's name and
        /// Type is always 0.
        /// </summary>
        private static object Products(string name, string ip, params (string Memory, string Name, string Price)[] products) => new
        {
            ElvinixName = name,
            TerminalIP = ip,
            ProductModels = products.Select(p => new { ScaleName = name, MemoryNumber = p.Memory, Price = p.Price, Name = p.Name, Type = 0, Code = "7" + p.Memory, BarCode = "20" + p.Memory })
        };

        private async Task<bool> Status(string name, string ip)
        {
            return await (await service.Post("GetStatusConnectionElvinix", Terminal(name, ip))).Content.ReadFromJsonAsync<bool>();
        }

        /// <summary>
        /// Filters the whole CalmeniaFactor table in memory. Table gives every column as a string,
        /// so the memory number is matched as text.
        /// </summary>
        private static async Task<List<Dictionary<string, string>>> Invoices(string scaleName, string memoryNumber)
        {
            return (await ServiceFixture.Table("CalmeniaFactor")).Where(f => f["ScaleName"] == scaleName && f["MemoryNumber"] == memoryNumber).ToList();
        }

        private async Task SendAndReadBack(string name, string ip)
        {
            // Memory 4 and 6, with memory 5 empty between them; memory 1 to 3 may hold other tests' products.
            var sent = await service.Post("SendToElvinix", Products(name, ip, ("4", "پنیر", "60000"), ("6", "Bread", "30000")));
            Assert.Equal(HttpStatusCode.OK, sent.StatusCode);

            // StartIndex 1 with OffSet 6 asks for six entries, memories 1 to 6, empty ones
            // included.
            var read = await service.Post("GetProductListFromElvinix", new { ElvinixName = name, TerminalIP = ip, StartIndex = "1", OffSet = "6" });

            Assert.Equal(HttpStatusCode.OK, read.StatusCode);
            var list = await read.Content.ReadFromJsonAsync<List<Dictionary<string, object>>>();
            Assert.Equal(6, list.Count);
            // Skip(3) leaves out memories 1 to 3. The empty memory 5 comes back with an empty name
            // and price 0. The expected name has an Arabic yeh where the sent name has a Persian
            // yeh, so the round trip is expected to change that letter.
            Assert.Equal(new[] { "4:پنير:60000", "5::0", "6:Bread:30000" }, list.Skip(3).Select(p => p["memoryNumber"] + ":" + p["name"] + ":" + p["price"]));
        }

        [Fact]
        public async Task Status_TrueWhenScaleConnected_FalseOtherwise()
        {
            await service.StartTerminalWithoutScale("127.0.0.5");
            Assert.True(await Status("1", "127.0.0.1"));

            var clock = Stopwatch.StartNew();
            Assert.False(await Status("5", "127.0.0.5"));
            // The false answer for a started terminal with no scale comes only after the service
            // has waited about 4 seconds; 3900 ms leaves some slack for timer resolution.
            Assert.True(clock.ElapsedMilliseconds >= 3900);

            Assert.False(await Status("9", "127.0.0.9"));
        }

        [Fact]
        public async Task GetFactor_StoresTheInvoiceOnce()
        {
            // The same invoice is requested twice. Single below shows that the second request
            // stores no duplicate. Invoice 2 on Scale1 is 45000 with one item of code 11.
            var response = await service.Post("GetFactor?Shfac=2", Terminal("1", "127.0.0.1"));
            await service.Post("GetFactor?Shfac=2", Terminal("1", "127.0.0.1"));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var invoice = Assert.Single(await Invoices("1", "2"));
            Assert.Equal("45000", invoice["SumTotal"]);
            var items = (await ServiceFixture.Table("CalmeniaFactorItem")).Where(i => i["FactorID"] == invoice["ID"]).ToList();
            Assert.Equal("11", Assert.Single(items)["ProductCode"]);
        }

        [Fact]
        public async Task GetFactor_SumCheck_StoresOnlyInvoicesWhoseItemsAddUp()
        {
            // With the fixture's invoices, 50000 − 5000 and 40000 + 5000 both give 45000, the
            // price of their single item. The service is therefore expected to accept the discount
            // either way. The 99000 of invoice 3 matches no such sum.
            foreach (var memoryNumber in new[] { "3", "4", "5", "6" })
                await service.Post("GetFactor?Shfac=" + memoryNumber, Terminal("1", "127.0.0.1"));
            // After the database error on invoice 6 the service asks for it once more.
            ServiceFixture.Until(() => service.Scale1.Received.Count(f => f.Code == "200" && f.A == "6") == 2);
            // Gives the service time to finish handling the repeated answer for invoice 6 before
            // the table is read.
            Thread.Sleep(500);

            Assert.Empty(await Invoices("1", "3")); // 99000 against items of 30000
            Assert.Single(await Invoices("1", "4")); // sum total less the discount
            Assert.Single(await Invoices("1", "5")); // sum total plus the discount
            Assert.Empty(await Invoices("1", "6")); // its second item is longer than the column
        }

        [Fact]
        public async Task SendToElvinix_ThenGetProductList_ReturnsWhatWasSent()
        {
            await SendAndReadBack("1", "127.0.0.1");
        }

        [Fact]
        public async Task ClearAndSendToElvinix_LeavesOnlyTheNewProducts()
        {
            // Fills memory 7 first, so the clear must remove something that was already there.
            await service.Post("SendToElvinix", Products("1", "127.0.0.1", ("7", "Old", "1000")));

            var response = await service.Post("ClearAndSendToElvinix", Products("1", "127.0.0.1", ("3", "New", "2000")));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Only key 3 remains, so the products other tests left in the shared Scale1 are gone
            // too.
            Assert.Equal(new[] { 3 }, service.Scale1.Products.Keys);
            Assert.Equal("New", service.Scale1.Products[3][1]);
        }

        [Fact]
        public async Task ProductEndpoints_WithoutScale_Answer404()
        {
            // The same IP as in the status test; StartTerminalWithoutScale adds and starts each IP
            // only once.
            await service.StartTerminalWithoutScale("127.0.0.5");
            var responses = new[]
            {
                await service.Post("GetProductListFromElvinix", new { ElvinixName = "5", TerminalIP = "127.0.0.5", StartIndex = "1", OffSet = "2" }),
                await service.Post("SendToElvinix", Products("5", "127.0.0.5", ("1", "Salt", "1000"))),
                await service.Post("ClearAndSendToElvinix", Products("5", "127.0.0.5", ("1", "Salt", "1000")))
            };

            foreach (var response in responses)
            {
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                // The body is the service's Persian plain-text message for a connection error, the
                // same for all three endpoints.
                Assert.Equal("خطا در ارتباط", await response.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task Reconnect_RestartsTheListener_AndJobsWorkThroughTheSameRepository()
        {
            Assert.True(await Status("2", "127.0.0.2"));
            // The repository and the Calmenia are captured before the reconnect, so they can be
            // compared with the ones in use afterwards.
            var repository = CalmeniaService.calmeniaList.Single(c => c.ScaleIp == "127.0.0.2").CalmeniaRepository;
            var before = CalmeniaService.Karins.Single(k => k.ScaleIp == "127.0.0.2").Calmenia;

            service.Scale2.Close();
            ServiceFixture.Until(() => CalmeniaService.Karins.Any(k => k.ScaleIp == "127.0.0.2" && k.Calmenia != before));
            // Marks the time before reconnecting, so WaitForDrain looks only at the I206 of the
            // new connection.
            var since = DateTime.Now;
            ServiceFixture.Connect(service.Scale2, "127.0.0.2", service.Ports[1]);
            ServiceFixture.WaitForDrain(service.Scale2, since);

            Assert.True(await Status("2", "127.0.0.2"));
            await service.Post("GetFactor?Shfac=2", Terminal("2", "127.0.0.2"));
            Assert.Single(await Invoices("2", "2"));
            await SendAndReadBack("2", "127.0.0.2");
            // The repository must be the very same object after the reconnect, compared by
            // reference.
            Assert.Same(repository, CalmeniaService.calmeniaList.Single(c => c.ScaleIp == "127.0.0.2").CalmeniaRepository);
        }

        [Fact]
        public async Task OnConnect_UnreadInvoicesAreStoredAndAcknowledged()
        {
            // The drain done while the fixture started has marked every invoice of both scales as
            // read, including invoice 1 of each, which began unread.
            Assert.All(service.Scale1.Invoices.Concat(service.Scale2.Invoices), i => Assert.True(i.Read));
            Assert.Contains(service.Scale1.Received, f => f.Code == "204" && f.A == "1");
            var invoice = Assert.Single(await Invoices("1", "1"));
            // Invoice 1 on Scale1 has two items, of 90000 and 60000.
            Assert.Equal(2, (await ServiceFixture.Table("CalmeniaFactorItem")).Count(i => i["FactorID"] == invoice["ID"]));
            Assert.Single(await Invoices("2", "1"));

            // A frame that the scale sent before the request does not answer it.
            var calmenia = CalmeniaService.Karins.Single(k => k.ScaleIp == "127.0.0.1").Calmenia;
            bool serialNumber = false;
            calmenia.OnGetSerialNumber += (n, ip, v) => serialNumber = true;
            // A new unread invoice 8 gives the next drain something to fetch.
            service.Scale1.Invoices.Add(ServiceFixture.Invoice("8", "1000", "0", false, ("1000", "11")));
            service.Scale1.Send("@S1,I103,A0,D" + service.Scale1.SerialNumber + ",$");
            ServiceFixture.Until(() => serialNumber);
            // The event shows the stray frame was parsed, and the short sleep lets the service
            // finish with it before the window starts.
            Thread.Sleep(200);
            var since = DateTime.Now;

            calmenia.GetUnReadFactorsFromScale("1", "127.0.0.1");

            // The first 206 is answered with invoice 8, and 204:8 acknowledges it. The second 206
            // finds nothing unread, which ends the drain. The stray serial-number frame was not
            // taken as the answer to any of them.
            Assert.Equal(new[] { "206:0", "204:8", "206:0" }, service.Scale1.Received.Where(f => f.At >= since).Select(f => f.Code + ":" + f.A));
            Assert.Single(await Invoices("1", "8"));
        }

        [Fact]
        public async Task HttpLogging_WritesRequestAndResponse_OnlyWhenEnabled()
        {
            // Two fresh directories: a log is expected in the first, and the second must never be
            // created.
            string enabledDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string disabledDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                Environment.SetEnvironmentVariable("CALMENIA_LOG_DIR", enabledDirectory);
                service.Configuration["CalmeniaLogging:Enabled"] = "true";
                await Status("1", "127.0.0.1");
                service.Configuration["CalmeniaLogging:Enabled"] = "false";
                Environment.SetEnvironmentVariable("CALMENIA_LOG_DIR", disabledDirectory);
                await Status("1", "127.0.0.1");

                var log = string.Concat(Directory.GetFiles(enabledDirectory).Select(File.ReadAllText));
                Assert.Contains("\"Operation\":\"HTTP.Calmenia\",\"Level\":\"INFO\",\"Event\":\"HTTP_REQUEST_BODY\"", log);
                Assert.Contains("\"Operation\":\"HTTP.Calmenia\",\"Level\":\"INFO\",\"Event\":\"HTTP_RESPONSE\"", log);
                Assert.False(Directory.Exists(disabledDirectory));
            }
            finally
            {
                // Logging is switched off and the variable cleared even on failure, so that later
                // tests write no logs. The enabled directory is left on disk.
                service.Configuration["CalmeniaLogging:Enabled"] = "false";
                Environment.SetEnvironmentVariable("CALMENIA_LOG_DIR", null);
            }
        }
    }
}
