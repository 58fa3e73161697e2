using ScaleStandIn;
using ServiceAPI.Elvinix.Helpers;
using ServiceAPI.Elvinix.Helpers.CalmeniaWirelessAPI;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ServiceAPI.Tests
{
    /// <summary>
    /// Calmenia's public scale calls, each answered on its event, on the Calmenia that the running
    /// service created for terminal 1.
    /// </summary>
    [Collection("Service")]
    public class ScaleCallTests
    {
        private const string Ip = "127.0.0.1";
        private readonly ServiceFixture service;
        private readonly Calmenia calmenia;
        /// <summary>
        /// xUnit creates a new class instance for each test, so this list starts empty every time.
        /// Handlers added to the shared Calmenia stay subscribed, though, and keep appending to the
        /// lists of earlier instances.
        /// </summary>
        private readonly List<string> seen = new List<string>();

        public ScaleCallTests(ServiceFixture service)
        {
            this.service = service;
            // Looks up the service's own Calmenia for this IP in CalmeniaService.Karins.
            calmenia = CalmeniaService.Karins.Single(k => k.ScaleIp == Ip).Calmenia;
        }

        /// <summary>
        /// Code is "3" plus the memory and BarCode is "9" plus the memory; memory "2" gives "32"
        /// and "92".
        /// </summary>
        private static ProductModel Product(string memoryNumber, string name) => new ProductModel
        {
            ScaleName = "1", MemoryNumber = memoryNumber, Price = "5000", Name = name, Type = ProductType.Number, Code = "3" + memoryNumber, BarCode = "9" + memoryNumber
        };

        [Fact]
        public void SettingsCalls_AnswerOnTheirEvents_WithTheValueSet()
        {
            calmenia.OnGetPhone1 += (n, ip, v) => seen.Add("Phone1:" + v);
            calmenia.OnGetPhone2 += (n, ip, v) => seen.Add("Phone2:" + v);
            calmenia.OnGetPhone3 += (n, ip, v) => seen.Add("Phone3:" + v);
            calmenia.OnGetHeaderLine1 += (n, ip, v) => seen.Add("HeaderLine1:" + v);
            calmenia.OnGetHeaderLine2 += (n, ip, v) => seen.Add("HeaderLine2:" + v);
            calmenia.OnGetFooterLine1 += (n, ip, v) => seen.Add("FooterLine1:" + v);
            calmenia.OnGetFooterLine2 += (n, ip, v) => seen.Add("FooterLine2:" + v);
            calmenia.OnEnablePassword += (n, ip) => seen.Add("EnablePassword");
            calmenia.OnDisablePassword += (n, ip) => seen.Add("DisablePassword");
            calmenia.OnChangePassword += (n, ip, v) => seen.Add("Password:" + v);
            calmenia.OnGetSerialNumber += (n, ip, v) => seen.Add("Serial:" + v);
            calmenia.OnGetDateTime += (n, ip, v) => seen.Add("DateTime:" + v);
            calmenia.OnGetTimeClock += (n, ip, v) => seen.Add("Clock:" + v);
            calmenia.OnGetDailySaleState += (n, ip, v) => seen.Add("DailySale:" + v);
            service.Scale1.SerialNumber = "SN-77";

            calmenia.SetPhone1("1", Ip, "021-111"); calmenia.GetPhone1("1", Ip);
            calmenia.SetPhone2("1", Ip, "021-222"); calmenia.GetPhone2("1", Ip);
            calmenia.SetPhone3("1", Ip, "021-333"); calmenia.GetPhone3("1", Ip);
            calmenia.SetHeaderLine1("1", Ip, "فروشگاه"); calmenia.GetHeaderLine1("1", Ip);
            calmenia.SetHeaderLine2("1", Ip, "Branch 2"); calmenia.GetHeaderLine2("1", Ip);
            calmenia.SetFooterLine1("1", Ip, "Thanks"); calmenia.GetFooterLine1("1", Ip);
            calmenia.SetFooterLine2("1", Ip, "Bye"); calmenia.GetFooterLine2("1", Ip);
            calmenia.EnablePassword("1", Ip);
            calmenia.DisablePassword("1", Ip);
            calmenia.SetPassword("1", Ip, "4321"); calmenia.GetPassword("1", Ip);
            calmenia.GetScaleSerialNumber("1", Ip);
            calmenia.SetRealTimeClock("1", Ip, "2026", "12", "14", "10", "30");
            calmenia.GetDateTime("1", Ip);
            calmenia.SetDailySaleState("1", Ip, DailySaleStatus.ByRTC);

            // Each value appears twice, so the scale's answer to a Set also raises the matching
            // Get event. The clock parts come back joined as year/month/day hour:minute, and they
            // raise both the clock and the date-time events.
            Assert.Equal(new[]
            {
                "Phone1:021-111", "Phone1:021-111", "Phone2:021-222", "Phone2:021-222", "Phone3:021-333", "Phone3:021-333",
                "HeaderLine1:فروشگاه", "HeaderLine1:فروشگاه", "HeaderLine2:Branch 2", "HeaderLine2:Branch 2",
                "FooterLine1:Thanks", "FooterLine1:Thanks", "FooterLine2:Bye", "FooterLine2:Bye",
                "EnablePassword", "DisablePassword", "Password:4321", "Password:4321", "Serial:SN-77",
                "Clock:2026/12/14 10:30", "DateTime:2026/12/14 10:30", "DailySale:ByRTC"
            }, seen);
        }

        [Fact]
        public void ProductMemoryCalls_AnswerOnTheirEvents()
        {
            calmenia.OnClearAllMemory += (n, ip) => seen.Add("ClearAll");
            calmenia.OnDeliveredProductToCalmeniaClient += (n, ip, p) => seen.Add("Delivered:" + p.MemoryNumber);
            calmenia.OnGetOneProductFromScale += (n, ip, p) => seen.Add("Product:" + p.MemoryNumber + ":" + p.Name + ":" + p.Type);
            calmenia.OnGetBlankMemoryNumber += (n, ip, v) => seen.Add("Blank:" + v);
            calmenia.OnClearMemoryByNumber += (n, ip, v) => seen.Add("Cleared:" + v);

            calmenia.ClearAllProductFromMemory("1", Ip);
            calmenia.SendProductListToScale("1", Ip, new List<ProductModel> { Product("1", "Milk"), Product("2", "Egg") });
            calmenia.GetProductByMemoryNumber("1", Ip, "2");
            // Searching from memory 1 after memories 1 and 2 are filled gives 3. The same search
            // after memory 1 is cleared gives 1.
            calmenia.FindFirstBlankMemoryNumber("1", Ip, "1");
            calmenia.ClearProductFromScaleByMemoryNumber("1", Ip, "1");
            calmenia.FindFirstBlankMemoryNumber("1", Ip, "1");

            Assert.Equal(new[] { "ClearAll", "Delivered:1", "Delivered:2", "Product:2:Egg:Number", "Blank:3", "Cleared:1", "Blank:1" }, seen);
        }

        [Fact]
        public void GetDisplayInfo_GivesWhatTheScaleShows()
        {
            service.Scale1.Weight = 1.250m;
            service.Scale1.UnitPrice = 40000;
            calmenia.OnGetDisplayFromScale += (n, ip, weight, unitPrice, total) => seen.Add(weight + "|" + unitPrice + "|" + total);

            calmenia.GetDisplayInfo("1", Ip);

            // The total is worked out as 1.250 × 40000 = 50000. The weight keeps its three
            // decimals in the event.
            Assert.Equal(new[] { "1.250|40000|50000" }, seen);
        }

        [Fact]
        public void AnswerThatTheParserRejects_IsDropped_AndTheNextCommandIsServed()
        {
            calmenia.OnGetOneProductFromScale += (n, ip, p) => seen.Add("Product:" + p.Name);
            calmenia.OnGetSerialNumber += (n, ip, v) => seen.Add("Serial:" + v);
            // The scale gives the name back as it was stored, and its comma splits the fields.
            calmenia.SendProductListToScale("1", Ip, new List<ProductModel> { Product("9", "Salt, fine") });

            calmenia.GetProductByMemoryNumber("1", Ip, "9");
            calmenia.GetScaleSerialNumber("1", Ip);

            // The product answer was rejected, so there is no Product entry, and the serial-number
            // call after it is still answered.
            Assert.Equal(new[] { "Serial:" + service.Scale1.SerialNumber }, seen);
        }

        [Fact]
        public void ComPort_GetLastFactorAcknowledgesIt_AndGetFactorSendsItsRequest()
        {
            // socat links two pseudo-terminals. With -d -d it writes "PTY is <path>" to stderr
            // once for each, and the loop reads stderr until it has both paths.
            using var socat = Process.Start(new ProcessStartInfo("socat", "-d -d pty,raw,echo=0 pty,raw,echo=0") { RedirectStandardError = true });
            try
            {
                var devices = new List<string>();
                while (devices.Count < 2)
                {
                    var match = Regex.Match(socat.StandardError.ReadLine(), @"PTY is (\S+)");
                    if (match.Success)
                        devices.Add(match.Groups[1].Value);
                }
                // Invoice 6 is unread and invoice 7 is already read, so only 6 can answer
                // GetLastFactor.
                var scale = new Scale("1", new List<Invoice> { ServiceFixture.Invoice("6", "1000", "0", false, ("1000", "1")), ServiceFixture.Invoice("7", "1000", "0", true, ("1000", "1")) });
                scale.OpenSerial(devices[1]);
                var com = new Calmenia("1", ConnectionType.Com);

                // The IP is only the key under which this serial port is kept. It is matched
                // against the IP of each later call.
                Assert.True(com.OpenPort("127.0.0.8", devices[0]));
                Assert.True(com.GetLastFactor("1", "127.0.0.8", ""));
                Assert.False(com.GetLastFactor("1", "127.0.0.9", "")); // neither a port nor a connection
                com.GetFactor("1", "127.0.0.8", "", "7");

                // GetLastFactor sends one 206 and acknowledges invoice 6 with 204:6. It sends no
                // second 206. GetFactor then asks for memory 7 with 200, even though that invoice
                // is already read.
                Assert.Equal(new[] { "206:0", "204:6", "200:7" }, scale.Received.Select(f => f.Code + ":" + f.A));
                Assert.True(scale.Invoices[0].Read);
                scale.Close();
            }
            finally
            {
                // Killed in finally, so the pseudo-terminals go away even when an assertion fails.
                socat.Kill();
            }
        }
    }
}
