// Stand-in for a Calmenia scale: see Scale.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace ScaleStandIn
{
    public static class Program
    {
        /// <summary>
        /// Arguments: the scale name, its invoice file, then either the loopback address and the
        /// service's terminal port, or a serial device path.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: ScaleStandIn <name> <invoices.json> <127.0.0.x> <port> | <name> <invoices.json> <serial device>");
                Environment.Exit(2);
            }
            var invoices = JsonSerializer.Deserialize<List<Invoice>>(File.ReadAllText(args[1]));
            var scale = new Scale(args[0], invoices);
            if (args.Length > 3)
                scale.Connect(args[2], int.Parse(args[3]));
            else
                scale.OpenSerial(args[2]);
            Console.WriteLine($"Scale {args[0]} stand-in connected through {string.Join(":", args, 2, args.Length - 2)}");
            foreach (var frame in WaitForFrames(scale))
                Console.WriteLine($"{frame.At:HH:mm:ss} <- {frame.Frame}{(frame.Answered ? "" : " (no answer)")}");
        }

        private static IEnumerable<ReceivedFrame> WaitForFrames(Scale scale)
        {
            while (true)
            {
                while (scale.Received.TryDequeue(out var frame))
                    yield return frame;
                Thread.Sleep(100);
            }
        }
    }
}
