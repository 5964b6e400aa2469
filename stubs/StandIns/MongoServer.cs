// Stand-in for MongoDB: in memory, on 127.0.0.1:27017, as much of the wire protocol as MongoDB.Driver uses for the
// Cendeu program and for filling it: the handshake and monitoring (hello/isMaster), find (equality filter on
// top-level fields, sort, limit), delete (equality filter) and insert.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

/// <summary>
/// Serves an in-memory MongoDB on loopback. Each connection gets its own thread, which reads wire
/// messages and merges each OP_MSG body and its document sequences into one command. Run answers
/// that command against one lock-guarded dictionary of collections, keyed by database and
/// collection name.
/// </summary>
static class MongoServer
{
    static readonly Dictionary<string, List<BsonDocument>> Collections = new Dictionary<string, List<BsonDocument>>();
    static int connections;

    public static void Start()
    {
        var listener = new TcpListener(IPAddress.Loopback, 27017);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, Interlocked.Increment(ref connections))) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    static void Serve(TcpClient client, int connectionId)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            var r = new BinaryReader(stream);
            try
            {
                while (true)
                {
                    int length = r.ReadInt32(), requestId = r.ReadInt32();
                    r.ReadInt32();
                    int opCode = r.ReadInt32();
                    var body = new BinaryReader(new MemoryStream(r.ReadBytes(length - 16)));
                    var reply = new MemoryStream();
                    var w = new BinaryWriter(reply);
                    // Any legacy OP_QUERY gets the hello reply whatever it asks, unlike MongoDB,
                    // which runs the query.
                    if (opCode == 2004)
                    {
                        body.ReadInt32();
                        while (body.ReadByte() != 0) { }
                        body.ReadBytes(8);
                        w.Write(0);
                        w.Write(0L);
                        w.Write(0);
                        w.Write(1);
                        w.Write(Hello(connectionId, "isMaster").ToBson());
                    }
                    else
                    {
                        body.ReadInt32();
                        BsonDocument command = null;
                        while (body.BaseStream.Position < body.BaseStream.Length)
                        {
                            if (body.ReadByte() == 0) command = ReadDocument(body);
                            else
                            {
                                long end = body.BaseStream.Position + body.ReadInt32();
                                var name = new List<byte>();
                                for (byte b; (b = body.ReadByte()) != 0;) name.Add(b);
                                var documents = new BsonArray();
                                while (body.BaseStream.Position < end) documents.Add(ReadDocument(body));
                                command[System.Text.Encoding.UTF8.GetString(name.ToArray())] = documents;
                            }
                        }
                        w.Write(0);
                        w.Write((byte)0);
                        w.Write(Run(command, connectionId).ToBson());
                    }
                    var bytes = reply.ToArray();
                    var header = new BinaryWriter(stream);
                    header.Write(16 + bytes.Length);
                    header.Write(requestId);
                    header.Write(requestId);
                    header.Write(opCode == 2004 ? 1 : 2013);
                    header.Write(bytes);
                }
            }
            catch (IOException) { }
        }
    }

    static BsonDocument ReadDocument(BinaryReader reader)
    {
        int size = reader.ReadInt32();
        reader.BaseStream.Position -= 4;
        return BsonSerializer.Deserialize<BsonDocument>(reader.ReadBytes(size));
    }

    static BsonDocument Hello(int connectionId, string name) => new BsonDocument
    {
        { "ismaster", true }, { "isWritablePrimary", name == "hello" }, { "helloOk", true }, { "maxBsonObjectSize", 16777216 },
        { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 }, { "connectionId", connectionId },
        { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "ok", 1.0 }
    };

    static bool Matches(BsonDocument document, BsonDocument filter) =>
        filter.All(field => document.TryGetValue(field.Name, out var value) && value.Equals(field.Value));

    static BsonDocument Run(BsonDocument command, int connectionId)
    {
        string name = command.GetElement(0).Name;
        if (name == "hello" || name.ToLower() == "ismaster") return Hello(connectionId, name);
        if (name != "insert" && name != "delete" && name != "find")
            return new BsonDocument { { "ok", 0.0 }, { "errmsg", "no such command: '" + name + "'" }, { "code", 59 }, { "codeName", "CommandNotFound" } };
        string ns = command["$db"].AsString + "." + command[0].AsString;
        lock (Collections)
        {
            if (!Collections.TryGetValue(ns, out var collection)) Collections[ns] = collection = new List<BsonDocument>();
            if (name == "insert")
            {
                // Documents are stored as sent, and the stub adds no _id. A MongoDB server adds
                // one when it is missing.
                collection.AddRange(command["documents"].AsBsonArray.Select(d => d.AsBsonDocument));
                return new BsonDocument { { "n", command["documents"].AsBsonArray.Count }, { "ok", 1.0 } };
            }
            if (name == "delete")
            {
                int deleted = 0;
                foreach (BsonDocument delete in command["deletes"].AsBsonArray)
                {
                    var found = collection.Where(d => Matches(d, delete["q"].AsBsonDocument)).ToList();
                    foreach (var document in delete.GetValue("limit", 0).ToInt32() == 1 ? found.Take(1) : found)
                    {
                        collection.Remove(document);
                        deleted++;
                    }
                }
                return new BsonDocument { { "n", deleted }, { "ok", 1.0 } };
            }
            {
                IEnumerable<BsonDocument> found = collection.Where(d => Matches(d, command.GetValue("filter", new BsonDocument()).AsBsonDocument)).ToList();
                foreach (var key in command.GetValue("sort", new BsonDocument()).AsBsonDocument.Reverse())
                    found = key.Value.ToInt32() < 0
                        ? found.OrderByDescending(d => d.GetValue(key.Name, BsonNull.Value))
                        : found.OrderBy(d => d.GetValue(key.Name, BsonNull.Value));
                int limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
                // All matches go back in the first batch with cursor id 0, whereas MongoDB returns
                // a bounded first batch and keeps a cursor open for the rest.
                var batch = new BsonArray(limit > 0 ? found.Take(limit) : found);
                return new BsonDocument { { "cursor", new BsonDocument { { "firstBatch", batch }, { "id", 0L }, { "ns", ns } } }, { "ok", 1.0 } };
            }
        }
    }
}
