// Starts the stand-ins for the servers that this machine lacks: SQL Server (TDS on 127.0.0.1:1433, handed to
// PostgreSQL), MongoDB (127.0.0.1:27017, in memory), and the padron and document-URL services (HTTP on 127.0.0.1:8080).
// Argument: the folder of documents that the document-URL service serves (default: documentos).
using System;
using System.Threading;

static class Program
{
    static void Main(string[] args)
    {
        TdsServer.Start("Host=127.0.0.1;Username=postgres;Password=postgres;Database=backend");
        MongoServer.Start();
        HttpServices.Start(args.Length > 0 ? args[0] : "documentos");
        Console.WriteLine("Stand-ins: SQL Server 127.0.0.1:1433, MongoDB 127.0.0.1:27017, HTTP 127.0.0.1:8080");
        Thread.Sleep(Timeout.Infinite);
    }
}
