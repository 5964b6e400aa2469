// Stand-in for SQL Server: as much TDS as System.Data.SqlClient uses here (pre-login without encryption,
// login of any user, RPC calls of stored procedures) on 127.0.0.1:1433. Each call is handed to PostgreSQL
// as SELECT * FROM <procedure>(<parameter> => <value>, ...); its rows come back as nvarchar columns.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Npgsql;

/// <summary>
/// Accepts loopback connections on one thread each and joins TDS packets into a message until the
/// end-of-message status bit is set. It then answers by message type through Send, which splits
/// replies into packets. Call parses the RPC parameters, runs the PostgreSQL query, and encodes
/// either the rows or the error, followed by a done token.
/// </summary>
static class TdsServer
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public static void Start(string postgres)
    {
        var listener = new TcpListener(IPAddress.Loopback, 1433);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, postgres)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    static void Serve(TcpClient client, string postgres)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            try
            {
                while (true)
                {
                    var message = new MemoryStream();
                    byte type, status;
                    do
                    {
                        var header = ReadExactly(stream, 8);
                        if (header == null) return;
                        type = header[0];
                        status = header[1];
                        message.Write(ReadExactly(stream, (header[2] << 8 | header[3]) - 8));
                    } while ((status & 1) == 0);
                    // Any other message type, such as a SQL batch or an attention, gets no reply
                    // here, whereas SQL Server runs batches and acknowledges attentions.
                    if (type == 0x12) Send(stream, new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                    else if (type == 0x10) Send(stream, LoginAck());
                    else if (type == 0x03) Send(stream, Call(message.ToArray(), postgres));
                }
            }
            catch (IOException) { }
        }
    }

    static byte[] ReadExactly(Stream stream, int count)
    {
        var buffer = new byte[count];
        for (int read = 0, n; read < count; read += n)
            if ((n = stream.Read(buffer, read, count - read)) == 0) return null;
        return buffer;
    }

    static void Send(Stream stream, byte[] data)
    {
        byte packet = 1;
        for (int offset = 0; ; offset += 7992, packet++)
        {
            int size = Math.Min(7992, data.Length - offset);
            bool last = offset + size >= data.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packet, 0 });
            stream.Write(data, offset, size);
            if (last) break;
        }
    }

    static byte[] LoginAck()
    {
        var output = new MemoryStream();
        var w = new BinaryWriter(output);
        var name = Encoding.Unicode.GetBytes("FakeSQL");
        w.Write((byte)0xAD);
        w.Write((ushort)(10 + name.Length));
        w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2) });
        w.Write(name);
        w.Write(new byte[] { 0x10, 0x00, 0x03, 0xE8 });
        w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 });
        w.Write(Collation);
        w.Write((byte)0);
        w.Write((byte)0xFD);
        w.Write(new byte[12]);
        return output.ToArray();
    }

    // Reads the RPC request (one procedure and its named parameters) and answers PostgreSQL's rows or error.
    static byte[] Call(byte[] request, string postgres)
    {
        var r = new BinaryReader(new MemoryStream(request));
        r.ReadBytes(r.ReadInt32() - 4);
        string procedure = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2));
        r.ReadUInt16();
        var names = new List<string>();
        var values = new List<object>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            names.Add(Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)).TrimStart('@'));
            r.ReadByte();
            byte type = r.ReadByte();
            if (type == 0x26)
            {
                r.ReadByte();
                int length = r.ReadByte();
                values.Add(length == 0 ? null : length == 4 ? r.ReadInt32() : (object)r.ReadInt64());
            }
            else if (type == 0xE7)
            {
                bool max = r.ReadUInt16() == 0xFFFF;
                r.ReadBytes(5);
                if (max)
                {
                    var text = new MemoryStream();
                    bool isNull = r.ReadUInt64() == ulong.MaxValue;
                    for (int chunk; !isNull && (chunk = r.ReadInt32()) != 0;) text.Write(r.ReadBytes(chunk));
                    values.Add(isNull ? null : Encoding.Unicode.GetString(text.ToArray()));
                }
                else
                {
                    int length = r.ReadUInt16();
                    values.Add(length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length)));
                }
            }
            else throw new NotSupportedException("TDS type " + type);
        }

        var output = new MemoryStream();
        var w = new BinaryWriter(output);
        long rows = 0;
        ushort status = 0;
        try
        {
            using var connection = new NpgsqlConnection(postgres);
            connection.Open();
            string sql = "SELECT * FROM " + procedure + "(" + string.Join(", ", names.Select((name, i) => name + " => $" + (i + 1))) + ")";
            using var command = new NpgsqlCommand(sql, connection);
            foreach (var value in values) command.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
            using var reader = command.ExecuteReader();
            if (reader.FieldCount != 1 || reader.GetDataTypeName(0) != "void")
            {
                w.Write((byte)0x81);
                w.Write((ushort)reader.FieldCount);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    w.Write(new byte[] { 0, 0, 0, 0, 0, 0, 0xE7, 0x40, 0x1F });
                    w.Write(Collation);
                    WriteName(w, reader.GetName(i));
                }
                while (reader.Read())
                {
                    rows++;
                    w.Write((byte)0xD1);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var bytes = reader.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                        w.Write((ushort)(bytes?.Length ?? 0xFFFF));
                        if (bytes != null) w.Write(bytes);
                    }
                }
            }
        }
        catch (NpgsqlException e)
        {
            output.SetLength(0);
            var error = new BinaryWriter(new MemoryStream());
            // Every PostgreSQL error is reported under this one error number rather than SQL
            // Server's own error numbers.
            error.Write(50000);
            error.Write(new byte[] { 1, 16 });
            error.Write((ushort)e.Message.Length);
            error.Write(Encoding.Unicode.GetBytes(e.Message));
            WriteName(error, "FakeSQL");
            WriteName(error, procedure);
            error.Write(1);
            var body = ((MemoryStream)error.BaseStream).ToArray();
            w.Write((byte)0xAA);
            w.Write((ushort)body.Length);
            w.Write(body);
            status = 2;
        }
        w.Write((byte)0xFE);
        w.Write(status);
        w.Write((ushort)0xE0);
        w.Write(rows);
        return output.ToArray();
    }

    // A name as TDS writes it: 1-byte character count, then UTF-16.
    static void WriteName(BinaryWriter w, string name)
    {
        w.Write((byte)name.Length);
        w.Write(Encoding.Unicode.GetBytes(name));
    }
}
