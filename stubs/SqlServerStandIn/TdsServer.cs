// Part of the SQL Server stand-in: the TDS 7.4 server side, as much as System.Data.SqlClient needs
// for a login without encryption and SQL batches.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public sealed class TdsServer : IDisposable
    {
        private const int PacketSize = 4096;
        private readonly TcpListener listener;
        private readonly TSqlRunner database;

        public int Port { get; }

        public TSqlRunner Database => database;

        public TdsServer(TSqlRunner database, int port)
        {
            this.database = database;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        var (type, payload) = ReadMessage(stream);
                        switch (type)
                        {
                            case -1:
                                return;
                            case 0x12: // PRELOGIN
                                Send(stream, PreloginResponse());
                                break;
                            case 0x10: // LOGIN7: any login is accepted
                                Send(stream, LoginResponse());
                                break;
                            case 0x01: // SQL batch
                                Send(stream, BatchResponse(payload));
                                break;
                            case 0x06: // attention
                                Send(stream, Done(0x0020, 0));
                                break;
                            default:
                                // Message types other than these, such as RPC requests, get an
                                // error here instead of being run; SQL Server executes them.
                                Send(stream, Concat(Error("The SQL Server stand-in does not support TDS message type " + type + "."), Done(0x0002, 0)));
                                break;
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Joins the packets of one message; the type is -1 when the client has closed.
        /// </summary>
        private static (int, byte[]) ReadMessage(Stream stream)
        {
            var payload = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!ReadExactly(stream, header))
                    return (-1, null);
                int length = (header[2] << 8) | header[3];
                var data = new byte[length - 8];
                if (!ReadExactly(stream, data))
                    return (-1, null);
                payload.Write(data);
                if ((header[1] & 0x01) != 0)
                    return (header[0], payload.ToArray());
            }
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] message)
        {
            byte packetId = 1;
            int offset = 0;
            do
            {
                int size = Math.Min(PacketSize - 8, message.Length - offset);
                bool last = offset + size == message.Length;
                var packet = new byte[size + 8];
                packet[0] = 0x04; // tabular result
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(message, offset, packet, 8, size);
                stream.Write(packet);
                offset += size;
            } while (offset < message.Length);
            stream.Flush();
        }

        private static byte[] PreloginResponse()
        {
            // Option table (token, big-endian offset and length), then the data: version,
            // encryption not supported, instance name matched, MARS off.
            var options = new (byte Token, byte[] Data)[]
            {
                (0x00, new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }),
                (0x01, new byte[] { 0x02 }),
                (0x02, new byte[] { 0x00 }),
                (0x04, new byte[] { 0x00 })
            };
            var table = new MemoryStream();
            var data = new MemoryStream();
            int offset = options.Length * 5 + 1;
            foreach (var (token, bytes) in options)
            {
                table.WriteByte(token);
                table.Write(new[] { (byte)((offset + data.Length) >> 8), (byte)(offset + data.Length), (byte)(bytes.Length >> 8), (byte)bytes.Length });
                data.Write(bytes);
            }
            table.WriteByte(0xFF);
            return Concat(table.ToArray(), data.ToArray());
        }

        private static byte[] LoginResponse()
        {
            var database = Token(0xE3, w => { w.Write((byte)1); BVarchar(w, "Calmenia"); BVarchar(w, "master"); });
            var packetSize = Token(0xE3, w => { w.Write((byte)4); BVarchar(w, PacketSize.ToString()); BVarchar(w, PacketSize.ToString()); });
            var loginAck = Token(0xAD, w =>
            {
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
                BVarchar(w, "SQL Server stand-in");
                w.Write(new byte[] { 16, 0, 0x03, 0xE8 });
            });
            return Concat(database, packetSize, loginAck, Done(0, 0));
        }

        private byte[] BatchResponse(byte[] payload)
        {
            // ALL_HEADERS comes first and starts with its own total length.
            int headers = BitConverter.ToInt32(payload, 0);
            string text = Encoding.Unicode.GetString(payload, headers, payload.Length - headers);
            var result = database.Execute(text);
            if (result.Error != null)
                return Concat(Error(result.Error), Done(0x0002, 0));
            if (result.Columns == null)
                return Done(0x0010, result.RowsAffected);
            var output = new MemoryStream();
            output.Write(ColumnMetadata(result));
            foreach (var row in result.Rows)
                output.Write(Row(result, row));
            output.Write(Done(0x0010, result.Rows.Count));
            return output.ToArray();
        }

        private static byte[] ColumnMetadata(BatchResult result)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write((byte)0x81);
            w.Write((ushort)result.Columns.Count);
            for (int i = 0; i < result.Columns.Count; i++)
            {
                w.Write(0u); // user type
                // Every column is flagged nullable here, whatever its definition; SQL Server sets
                // this flag only on columns that allow null.
                w.Write((ushort)0x0001); // nullable
                if (result.IsInteger[i])
                {
                    // Every integer column is described as an eight-byte INTN, so SqlClient sees
                    // it as bigint. SQL Server describes an int column with four bytes.
                    w.Write((byte)0x26); // INTN
                    w.Write((byte)8);
                }
                else
                {
                    w.Write((byte)0xE7); // NVARCHAR
                    w.Write((ushort)8000);
                    w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); // collation
                }
                BVarchar(w, result.Columns[i]);
            }
            return stream.ToArray();
        }

        private static byte[] Row(BatchResult result, object[] row)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                if (result.IsInteger[i])
                {
                    if (row[i] is DBNull)
                    {
                        w.Write((byte)0);
                    }
                    else
                    {
                        w.Write((byte)8);
                        w.Write(Convert.ToInt64(row[i]));
                    }
                }
                else if (row[i] is DBNull)
                {
                    w.Write((ushort)0xFFFF);
                }
                else
                {
                    var text = Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture);
                    var bytes = Encoding.Unicode.GetBytes(text.Length > 4000 ? text.Substring(0, 4000) : text);
                    w.Write((ushort)bytes.Length);
                    w.Write(bytes);
                }
            }
            return stream.ToArray();
        }

        private static byte[] Done(ushort status, long rowCount)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rowCount);
            return stream.ToArray();
        }

        private static byte[] Error(string message)
        {
            return Token(0xAA, w =>
            {
                // The error number is always 50000 and the line is always 1 here. SQL Server
                // reports the real number and line of the failing statement.
                w.Write(50000);
                w.Write((byte)1); // state
                w.Write((byte)16); // class: the client throws SqlException
                w.Write((ushort)message.Length);
                w.Write(Encoding.Unicode.GetBytes(message));
                BVarchar(w, "SqlServerStandIn");
                BVarchar(w, "");
                w.Write(1); // line
            });
        }

        /// <summary>
        /// A token with a two-byte length before its body.
        /// </summary>
        private static byte[] Token(byte type, Action<BinaryWriter> body)
        {
            var content = new MemoryStream();
            body(new BinaryWriter(content));
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(type);
            w.Write((ushort)content.Length);
            w.Write(content.ToArray());
            return stream.ToArray();
        }

        private static void BVarchar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static byte[] Concat(params byte[][] parts)
        {
            var stream = new MemoryStream();
            foreach (var part in parts)
                stream.Write(part);
            return stream.ToArray();
        }
    }
}
