// Stand-in for a Calmenia scale, for development and tests on machines that have none: it answers
// the service's frames from its own product memory, invoices and settings.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ScaleStandIn
{
    public class InvoiceItem
    {
        public string MemoryNumber { get; set; }
        public string WeightOrCount { get; set; }
        public string UnitPrice { get; set; }
        public string Price { get; set; }
        public string ProductCode { get; set; }
    }

    public class Invoice
    {
        public string MemoryNumber { get; set; }
        public string Time { get; set; }
        public string Date { get; set; }
        public string Cashier { get; set; }
        public string Number { get; set; }
        public string SumTotal { get; set; }
        public string Tax { get; set; }
        public string Off { get; set; }
        public string SumAll { get; set; }
        public bool Read { get; set; }
        public List<InvoiceItem> Items { get; set; } = new List<InvoiceItem>();
    }

    /// <summary>
    /// One frame the scale received, and whether it answered it.
    /// </summary>
    public record ReceivedFrame(DateTime At, string Code, string A, string Frame, bool Answered);

    public sealed class Scale
    {
        private static readonly Encoding CodePage;
        private readonly object gate = new object();
        private readonly SortedDictionary<int, string[]> products = new SortedDictionary<int, string[]>();
        private readonly string[] texts = Enumerable.Repeat("", 7).ToArray();
        private Stream stream;
        private TcpClient client;

        static Scale()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            CodePage = Encoding.GetEncoding(1256);
        }

        public Scale(string name, List<Invoice> invoices)
        {
            Name = name;
            Invoices = invoices;
        }

        public string Name { get; }
        public List<Invoice> Invoices { get; }
        public ConcurrentQueue<ReceivedFrame> Received { get; } = new ConcurrentQueue<ReceivedFrame>();
        public string Password { get; set; } = "0000";
        public bool PasswordEnabled { get; set; }
        public string SerialNumber { get; set; } = "CS-0001";
        public string Clock { get; set; } = DateTime.Now.ToString("yyyy/MM/dd_HH:mm");
        public string DailySaleState { get; set; } = "0";
        public decimal Weight { get; set; }
        public decimal UnitPrice { get; set; }

        public IReadOnlyDictionary<int, string[]> Products
        {
            get { lock (gate) return new Dictionary<int, string[]>(products); }
        }

        /// <summary>
        /// Connects to the service's terminal port from the given loopback address.
        /// </summary>
        public void Connect(string localAddress, int port)
        {
            client = new TcpClient(new IPEndPoint(IPAddress.Parse(localAddress), 0));
            client.Connect(IPAddress.Loopback, port);
            Serve(client.GetStream());
        }

        /// <summary>
        /// Talks over a serial device, such as one end of a pseudo-terminal pair.
        /// </summary>
        public void OpenSerial(string device)
        {
            Serve(new FileStream(device, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1));
        }

        /// <summary>
        /// Sends a frame outside any request, as a scale's late reply comes.
        /// </summary>
        public void Send(string frame)
        {
            var bytes = CodePage.GetBytes(frame);
            stream.Write(bytes, 0, bytes.Length);
        }

        public void Close()
        {
            client?.Close();
            stream?.Dispose();
        }

        private void Serve(Stream connection)
        {
            stream = connection;
            var reader = new Thread(() =>
            {
                var frame = new StringBuilder();
                var buffer = new byte[1024];
                try
                {
                    int n;
                    while ((n = connection.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The service's heartbeat bytes fall between frames and are skipped.
                        foreach (char c in CodePage.GetString(buffer, 0, n))
                        {
                            if (c == '@')
                                frame.Clear();
                            if (frame.Length > 0 || c == '@')
                                frame.Append(c);
                            if (c == '$' && frame.Length > 0)
                            {
                                string answer = Answer(frame.ToString());
                                frame.Clear();
                                if (answer != null)
                                {
                                    var bytes = CodePage.GetBytes(answer);
                                    connection.Write(bytes, 0, bytes.Length);
                                    connection.Flush();
                                }
                            }
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            });
            reader.IsBackground = true;
            reader.Start();
        }

        /// <summary>
        /// The one frame that answers a request, or null for a request it does not know.
        /// </summary>
        public string Answer(string request)
        {
            var fields = request.TrimStart('@').Split(',');
            string code = fields.Length > 1 && fields[1].StartsWith("I") ? fields[1].Substring(1) : "";
            string a = fields.FirstOrDefault(f => f.StartsWith("A"))?.Substring(1) ?? "0";
            int dStart = request.IndexOf(",D");
            string d = dStart < 0 ? "" : request.Substring(dStart + 2, Math.Max(0, request.LastIndexOf(",$") - dStart - 2));
            string answer;
            lock (gate)
            {
                answer = Respond(code, a, d);
            }
            Received.Enqueue(new ReceivedFrame(DateTime.Now, code, a, request, answer != null));
            return answer;
        }

        private string Frame(string code, string a, string d)
        {
            return "@S" + Name + ",I" + code + ",A" + a + ",D" + d + ",$";
        }

        private string Respond(string code, string a, string d)
        {
            switch (code)
            {
                case "254":
                case "252":
                    return Frame(code, "0", "0");
                case "7":
                    products[int.Parse(a)] = d.Trim('[', ']').Split("][");
                    return Frame("255", a, "0");
                case "8":
                    return Frame(code, a, ProductText(int.Parse(a)));
                case "9":
                    var list = Enumerable.Range(int.Parse(a), int.Parse(d)).Select(ProductText);
                    return Frame(code, a, string.Concat(list));
                case "10":
                    products.Remove(int.Parse(a));
                    return Frame(code, a, "0");
                case "11":
                    int blank = int.Parse(a);
                    while (products.ContainsKey(blank))
                        blank++;
                    return Frame(code, blank.ToString(), "0");
                case "12":
                    products.Clear();
                    return Frame(code, "0", "0");
                case "200":
                    return InvoiceFrame(Invoices.FirstOrDefault(i => i.MemoryNumber == a));
                case "206":
                    return InvoiceFrame(Invoices.FirstOrDefault(i => !i.Read));
                case "204":
                    var read = Invoices.FirstOrDefault(i => i.MemoryNumber == a);
                    if (read == null)
                        return null;
                    read.Read = true;
                    return Frame(code, a, "0");
                case "100":
                    return Frame(code, "0", "[" + Weight + "][" + UnitPrice + "][" + Math.Round(Weight * UnitPrice) + "]");
                case "101":
                    return Frame(code, "0", Clock);
                case "99":
                    Clock = d;
                    return Frame(code, "0", Clock);
                case "102":
                    if (a == "0" || a == "1")
                        PasswordEnabled = a == "1";
                    else if (a == "2")
                        Password = d;
                    return Frame(code, a, a == "2" || a == "3" ? Password : "0");
                case "103":
                    return Frame(code, "0", SerialNumber);
                case "104":
                    return Frame(code, a, texts[int.Parse(a)]);
                case "105":
                    texts[int.Parse(a)] = d;
                    return Frame(code, a, d);
                case "107":
                    DailySaleState = a;
                    return Frame(code, a, "0");
                default:
                    return null;
            }
        }

        private string ProductText(int memoryNumber)
        {
            var product = products.TryGetValue(memoryNumber, out var fields) ? fields : new[] { "0", "", "0", "0", "0" };
            return string.Concat(product.Select(f => "[" + f + "]"));
        }

        /// <summary>
        /// Memory, HHmm, yyMMdd, scale name, cashier, number, sum total, product count, tax, off,
        /// sum all, a reserved field, then five fields an item.
        /// </summary>
        private string InvoiceFrame(Invoice invoice)
        {
            if (invoice == null)
                return null;
            var fields = new List<string>
            {
                invoice.MemoryNumber, invoice.Time, invoice.Date, Name, invoice.Cashier, invoice.Number, invoice.SumTotal,
                invoice.Items.Count.ToString(), invoice.Tax, invoice.Off, invoice.SumAll, "0"
            };
            foreach (var item in invoice.Items)
                fields.AddRange(new[] { item.MemoryNumber, item.WeightOrCount, item.UnitPrice, item.Price, item.ProductCode });
            return "@" + string.Join(",", fields) + ",$";
        }
    }
}
