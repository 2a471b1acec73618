// Stand-in for the print queue's SQL Server (a database server is not rebuilt): a console program on
// 127.0.0.1:<port> that speaks enough TDS for System.Data.SqlClient to log in without encryption and
// to run RPC calls of the four stored procedures of RenvaVik.DAL/sql/APSQueue.sql, with the same
// behaviour, on rows kept in queue.json beside it (a restart keeps the queue). Any other request
// gets a TDS error. Each call is logged on its console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SqlServer
{
    public class QueueRow
    {
        public int Id { get; set; }
        public string PrintRequestData { get; set; }
        public int PrintStatus { get; set; }
        public int RetryCount { get; set; }
        public int PrintSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime UpdatedOn { get; set; }
    }

    public static class Program
    {
        private static readonly string QueueFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "queue.json");
        private static readonly object Lock = new object();
        private static List<QueueRow> _rows;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
            _rows = File.Exists(QueueFile) ? JsonConvert.DeserializeObject<List<QueueRow>>(File.ReadAllText(QueueFile)) : new List<QueueRow>();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] message = ReadMessage(stream, out type);
                        if (message == null)
                            return;
                        // Any login is accepted without checking the user name or password, where
                        // SQL Server authenticates it. SQL batches and every other packet type get
                        // an error here instead of being run.
                        if (type == 0x12)
                            Send(stream, 0x04, PreloginResponse());
                        else if (type == 0x10)
                            Send(stream, 0x04, LoginResponse());
                        else if (type == 0x03)
                            Send(stream, 0x04, Rpc(message));
                        else
                            Send(stream, 0x04, Error("Only RPC calls of the print queue procedures are served."));
                    }
                }
                catch (IOException) { }
                catch (Exception ex)
                {
                    Console.WriteLine($"{DateTime.Now:HH:mm:ss} connection ended: {ex}");
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null)
                    return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                message.Write(ReadExactly(stream, length - 8), 0, length - 8);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        private static void Send(Stream stream, byte type, byte[] data)
        {
            const int size = 4096;
            for (int offset = 0, packet = 1; offset < data.Length || offset == 0; packet++)
            {
                int length = Math.Min(size - 8, data.Length - offset);
                bool last = offset + length >= data.Length;
                var header = new byte[] { type, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)packet, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
                if (last)
                    break;
            }
            stream.Flush();
        }

        private static byte[] PreloginResponse()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, terminator
            var options = new[] { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0, 0, 0, 0 }, new byte[] { 0 } };
            var body = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (byte token = 0; token < options.Length; token++)
            {
                body.WriteByte(token);
                body.WriteByte((byte)(offset >> 8)); body.WriteByte((byte)offset);
                body.WriteByte(0); body.WriteByte((byte)options[token].Length);
                offset += options[token].Length;
            }
            body.WriteByte(0xFF);
            foreach (var option in options)
                body.Write(option, 0, option.Length);
            return body.ToArray();
        }

        private static byte[] LoginResponse()
        {
            var w = new TokenWriter();
            // The database is reported as APSQueue whatever the login asked for, where SQL Server
            // switches to the requested database or refuses the login.
            w.EnvChange(1, "APSQueue", "master");
            w.EnvChange(4, "4096", "4096");
            // Collation: Latin1_General_CI_AS
            w.Byte(0xE3); w.UShort(8); w.Byte(7); w.Byte(5); w.Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); w.Byte(0);
            var ack = new TokenWriter();
            ack.Byte(1); ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); ack.BVarChar("APSQueue stand-in"); ack.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            w.Byte(0xAD); w.UShort(ack.Length); w.Bytes(ack.ToArray());
            w.Done(0xFD, 0, 0, 0);
            return w.ToArray();
        }

        private static byte[] Error(string text)
        {
            var w = new TokenWriter();
            var e = new TokenWriter();
            e.Int(50000); e.Byte(1); e.Byte(16); e.USVarChar(text); e.BVarChar("APSQueue"); e.BVarChar(""); e.Int(1);
            w.Byte(0xAA); w.UShort(e.Length); w.Bytes(e.ToArray());
            w.Done(0xFD, 0x02, 0, 0);
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} error: {text}");
            return w.ToArray();
        }

        private static byte[] Rpc(byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
            ushort nameLength = r.ReadUInt16();
            // A procedure called by number rather than by name is refused. SQL Server runs system
            // procedures such as sp_executesql that way.
            if (nameLength == 0xFFFF)
                return Error("Procedure " + r.ReadUInt16() + " is not served.");
            string name = Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2)).Replace("[", "").Replace("]", "");
            name = name.Substring(name.LastIndexOf('.') + 1);
            r.ReadUInt16(); // option flags
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string parameter = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)).TrimStart('@');
                r.ReadByte(); // status
                parameters[parameter] = ReadValue(r);
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {name} {string.Join(", ", parameters.Select(p => p.Key + "=" + Shorten(p.Value)))}");
            lock (Lock)
            {
                var w = new TokenWriter();
                switch (name.ToUpperInvariant())
                {
                    case "QUEUEPRINTREQUEST":
                        _rows.Add(new QueueRow { Id = _rows.Count == 0 ? 1 : _rows.Max(q => q.Id) + 1, PrintRequestData = (string)parameters["PrintRequestData"], CreatedOn = DateTime.Now, UpdatedOn = DateTime.Now });
                        w.Done(0xFF, 0x11, 0xC3, 1);
                        break;
                    case "FETCHPRINTREQUEST":
                        QueueRow row = _rows.Where(q => q.PrintStatus == Convert.ToInt32(parameters["PrintStatus"])).OrderBy(q => q.Id).FirstOrDefault();
                        if (row != null)
                        {
                            row.PrintStatus = Convert.ToInt32(parameters["UpdatedPrintStatus"]);
                            row.UpdatedOn = DateTime.Now;
                        }
                        w.Done(0xFF, 0x11, 0xC5, row == null ? 0 : 1);
                        w.ColumnMetadata();
                        if (row != null)
                            w.Row(row.Id, row.RetryCount, row.PrintRequestData);
                        w.Done(0xFF, 0x11, 0xC1, row == null ? 0 : 1);
                        break;
                    case "UPDATEPRINTREQUEST":
                        var updated = _rows.Where(q => q.Id == Convert.ToInt32(parameters["Id"])).ToList();
                        foreach (QueueRow q in updated)
                        {
                            q.RetryCount = Convert.ToInt32(parameters["RetryCount"]);
                            q.PrintStatus = Convert.ToInt32(parameters["PrintStatus"]);
                            q.PrintSuccess = Convert.ToInt32(parameters["PrintSuccess"]);
                            q.ErrorMessage = parameters["ErrorMessage"] as string;
                            q.UpdatedOn = DateTime.Now;
                        }
                        w.Done(0xFF, 0x11, 0xC5, updated.Count);
                        break;
                    case "CLEANUPPRINTREQUEST":
                        var left = _rows.Where(q => q.PrintStatus == 1).ToList();
                        foreach (QueueRow q in left)
                        {
                            q.PrintStatus = (DateTime.Now - q.UpdatedOn).TotalSeconds > Convert.ToInt32(parameters["DelayBeforeMovingToError"]) ? 3 : 0;
                            q.UpdatedOn = DateTime.Now;
                        }
                        w.Done(0xFF, 0x11, 0xC5, left.Count);
                        break;
                    default:
                        return Error("Procedure " + name + " is not served.");
                }
                File.WriteAllText(QueueFile, JsonConvert.SerializeObject(_rows, Formatting.Indented));
                w.Byte(0x79); w.Int(0); // RETURNSTATUS
                w.Done(0xFE, 0, 0xE0, 0);
                return w.ToArray();
            }
        }

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                    r.ReadByte();
                    byte length = r.ReadByte();
                    return length == 0 ? null : length == 8 ? r.ReadInt64() : length == 4 ? r.ReadInt32() : length == 2 ? r.ReadInt16() : (object)(int)r.ReadByte();
                case 0xE7: // NVARCHAR
                case 0xA7: // VARCHAR
                    ushort max = r.ReadUInt16();
                    r.ReadBytes(5); // collation
                    Encoding encoding = type == 0xE7 ? Encoding.Unicode : Encoding.Default;
                    if (max != 0xFFFF)
                    {
                        ushort size = r.ReadUInt16();
                        return size == 0xFFFF ? null : encoding.GetString(r.ReadBytes(size));
                    }
                    ulong total = r.ReadUInt64();
                    if (total == ulong.MaxValue)
                        return null;
                    var data = new MemoryStream();
                    for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
                        data.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
                    return encoding.GetString(data.ToArray());
                default:
                    // Only int, nvarchar and varchar parameters are read. Any other type throws,
                    // and Serve then logs it and closes the connection, where SQL Server accepts
                    // every TDS type.
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2"));
            }
        }

        private static string Shorten(object value)
        {
            string text = Convert.ToString(value);
            return text.Length > 60 ? text.Substring(0, 60) + "..." : text;
        }
    }

    internal class TokenWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();
        public int Length { get { return (int)_stream.Length; } }
        public byte[] ToArray() { return _stream.ToArray(); }
        public void Byte(byte value) { _stream.WriteByte(value); }
        public void Bytes(byte[] value) { _stream.Write(value, 0, value.Length); }
        public void UShort(int value) { Bytes(BitConverter.GetBytes((ushort)value)); }
        public void Int(int value) { Bytes(BitConverter.GetBytes(value)); }
        public void BVarChar(string value) { Byte((byte)value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }
        public void USVarChar(string value) { UShort(value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            var e = new TokenWriter();
            e.Byte(type); e.BVarChar(newValue); e.BVarChar(oldValue);
            Byte(0xE3); UShort(e.Length); Bytes(e.ToArray());
        }

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF) with its status, current command and row count.</summary>
        public void Done(byte token, int status, int command, long count)
        {
            Byte(token); UShort(status); UShort(command); Bytes(BitConverter.GetBytes(count));
        }

        /// <summary>The fetch result: Id int, RetryCount int, PrintRequestData nvarchar(max).</summary>
        public void ColumnMetadata()
        {
            Byte(0x81); UShort(3);
            foreach (string column in new[] { "Id", "RetryCount" })
            {
                Int(0); UShort(0x0001); Byte(0x26); Byte(4); BVarChar(column);
            }
            Int(0); UShort(0x0001); Byte(0xE7); UShort(0xFFFF); Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); BVarChar("PrintRequestData");
        }

        public void Row(int id, int retryCount, string data)
        {
            Byte(0xD1);
            Byte(4); Int(id);
            Byte(4); Int(retryCount);
            byte[] text = Encoding.Unicode.GetBytes(data ?? "");
            Bytes(BitConverter.GetBytes((ulong)text.Length));
            if (text.Length > 0)
            {
                Int(text.Length); Bytes(text);
            }
            Int(0);
        }
    }
}
