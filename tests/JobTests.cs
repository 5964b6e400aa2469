// One test a job: each program is started as built, with its App.config, against the stand-ins and PostgreSQL
// (db/setup.sh must have loaded db/schema.sql first, as the README's test command does).
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Npgsql;
using Xunit;

public class StandInsFixture : IDisposable
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
    public static readonly string Documents = Path.Combine(Path.GetTempPath(), "backend-documentos");
    readonly Process standIns;

    public StandInsFixture()
    {
        Directory.CreateDirectory(Documents);
        standIns = Start("stubs/StandIns/StandIns", Documents);
        for (int i = 0; i < 100 && !Listening(1433); i++) Thread.Sleep(200);
    }

    static bool Listening(int port)
    {
        try { using var client = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    public static Process Start(string project, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = Root };
        info.ArgumentList.Add(Path.Combine(Root, Path.GetDirectoryName(project), "bin", Configuration, "net10.0", Path.GetFileName(project) + ".dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        var process = Process.Start(info);
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        return process;
    }

    public void Dispose()
    {
        standIns.Kill(true);
    }
}

public class JobTests : IClassFixture<StandInsFixture>
{
    static NpgsqlConnection Postgres()
    {
        var connection = new NpgsqlConnection("Host=127.0.0.1;Username=postgres;Password=postgres;Database=backend");
        connection.Open();
        return connection;
    }

    static object Query(string sql)
    {
        using var connection = Postgres();
        return new NpgsqlCommand(sql, connection).ExecuteScalar();
    }

    // Runs the program until the query answers true (or a minute passes), then stops it if it still runs.
    static void RunUntil(string project, string done, params string[] args)
    {
        using var process = StandInsFixture.Start(project, args);
        for (int i = 0; i < 300 && !(bool)Query(done) && !process.HasExited; i++) Thread.Sleep(200);
        if (!process.HasExited) process.Kill(true);
    }

    [Fact]
    public void AfipBatchStoresPadronDataAndMarksEachRow()
    {
        Query("DELETE FROM afip_batch_control; DELETE FROM afip_batch_nocturno; "
            + "INSERT INTO afip_batch_nocturno (idtaken, cuit) VALUES ('1', '20111111112'), ('1', '20999999990')");

        RunUntil("src/AfipInscripciones/AfipInscripciones", "SELECT count(*) = 0 FROM afip_batch_nocturno WHERE ierror IS NULL");

        Assert.Equal("1941-03-08|2019-11-23|2011111112", Query("SELECT fechanac || '|' || fechadef || '|' || claveasoc FROM afip_batch_control WHERE cuit = '20111111112'"));
        Assert.Equal(0, Query("SELECT ierror FROM afip_batch_nocturno WHERE cuit = '20111111112'"));
        Assert.Equal(1, Query("SELECT ierror FROM afip_batch_nocturno WHERE cuit = '20999999990'"));
    }
}
