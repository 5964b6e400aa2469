// One test a job: each program is started as built, with its App.config, against the stand-ins and PostgreSQL
// (db/setup.sh must have loaded db/schema.sql first, as the README's test command does).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using Npgsql;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

public class StandInsFixture : IDisposable
{
    /// <summary>
    /// The base directory is tests/bin/&lt;configuration&gt;/net10.0/, so going up four folders
    /// gives the repository root.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// This is the name of the folder above the base directory, such as Debug, so Start runs the
    /// other programs from the same configuration as the tests.
    /// </summary>
    static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
    public static readonly string Documents = Path.Combine(Path.GetTempPath(), "backend-documentos");
    readonly Process standIns;

    public StandInsFixture()
    {
        Directory.CreateDirectory(Documents);
        standIns = Start("stubs/StandIns/StandIns", Documents);
        // Only the SQL Server port is polled, at most 100 times 200 ms, about 20 seconds.
        for (int i = 0; i < 100 && !Listening(1433); i++) Thread.Sleep(200);
    }

    static bool Listening(int port)
    {
        // A connection that succeeds means something listens on the port; it is closed at once.
        try { using var client = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    public static Process Start(string project, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = Root };
        // For example, "src/Cendeu/Cendeu" in Debug runs
        // Root/src/Cendeu/bin/Debug/net10.0/Cendeu.dll through dotnet.
        info.ArgumentList.Add(Path.Combine(Root, Path.GetDirectoryName(project), "bin", Configuration, "net10.0", Path.GetFileName(project) + ".dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        var process = Process.Start(info);
        // The redirected output is read and discarded, so a child that writes a lot cannot block
        // on a full pipe.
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

    // Runs the program until the work is seen done (or a minute passes), then stops it if it still runs; true when it ended by itself.
    static bool RunUntil(string project, Func<bool> done, params string[] args)
    {
        using var process = StandInsFixture.Start(project, args);
        // The loop waits at most 300 times 200 ms, one minute, and checks done before each sleep.
        for (int i = 0; i < 300 && !done() && !process.HasExited; i++) Thread.Sleep(200);
        // A process that is still running is killed even when done has returned true, so the
        // result says only whether it exited by itself.
        if (process.HasExited) return true;
        process.Kill(true);
        return false;
    }

    [Fact]
    public void AfipBatchStoresPadronDataAndMarksEachRow()
    {
        Query("DELETE FROM afip_batch_control; DELETE FROM afip_batch_nocturno; "
            + "INSERT INTO afip_batch_nocturno (idtaken, cuit) VALUES ('1', '20111111112'), ('1', '20999999990'), ('1', '27333333334')");
        // The value stays -1 when done never reaches the count, and then the InRange assertion
        // fails.
        int connections = -1;

        // Once the batch is done, the program keeps asking for more: its passes must give their SQL connections back.
        RunUntil("src/AfipInscripciones/AfipInscripciones", () =>
        {
            if (!(bool)Query("SELECT count(*) = 0 FROM afip_batch_nocturno WHERE ierror IS NULL")) return false;
            // The pause lets the program make further passes after the batch, so connections that
            // are not given back would pile up before they are counted.
            Thread.Sleep(2000);
            // This counts every established connection to port 1433 on this machine, not only
            // those of the program.
            connections = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(c => c.RemoteEndPoint.Port == 1433 && c.State == TcpState.Established);
            return true;
        });

        Assert.InRange(connections, 0, 2);
        Assert.Equal("1941-03-08|2019-11-23|2011111112", Query("SELECT fechanac || '|' || fechadef || '|' || claveasoc FROM afip_batch_control WHERE cuit = '20111111112'"));
        // In PostgreSQL, || with a NULL gives NULL, so "1980-05-12||" expects empty strings in
        // fechadef and claveasoc.
        Assert.Equal("1980-05-12||", Query("SELECT fechanac || '|' || fechadef || '|' || claveasoc FROM afip_batch_control WHERE cuit = '27333333334'"));
        Assert.Equal(0, Query("SELECT ierror FROM afip_batch_nocturno WHERE cuit = '20111111112'"));
        // 20999999990 is not in padron.txt, so it gets 1, while the known cuit gets 0.
        Assert.Equal(1, Query("SELECT ierror FROM afip_batch_nocturno WHERE cuit = '20999999990'"));
    }

    static BsonDocument Cendeu(string iden, string fec_inf, string dia_atraso)
    {
        var record = new BsonDocument();
        // Every listed field gets "1"; then iden, fec_inf and dias_atraso are set.
        foreach (var field in ("codigo_ent tipo actividad situacion prestamos particip garotor o_cptos garprefa garprefb singarpref cgarprefa "
            + "cgarprefb sincgarpre previ deuda_cubr proc_jud refinanc rec_oblig sit_juridi irre_dispt vigente dbf_filename").Split(' '))
            record[field] = "1";
        record["iden"] = iden;
        record["fec_inf"] = fec_inf;
        record["dias_atraso"] = dia_atraso;
        return record;
    }

    [Fact]
    public void CendeuMovesWholeRecordsFromMongoToSqlByPeriod()
    {
        var mongo = new MongoClient("mongodb://127.0.0.1:27017").GetDatabase("syronia").GetCollection<BsonDocument>("cendeu");
        mongo.DeleteMany(FilterDefinition<BsonDocument>.Empty);
        Query("DELETE FROM cendeu");
        var lacking = Cendeu("20333333334", "201901", "5");
        // Without vigente, this record is expected to stay in Mongo and never reach SQL.
        lacking.Remove("vigente");
        mongo.InsertMany(new[] { Cendeu("20111111112", "201901", ""), Cendeu("20222222223", "201902", "30"), lacking });
        string InMongo() => string.Join(",", mongo.Find(FilterDefinition<BsonDocument>.Empty).ToList().Select(d => d["iden"].AsString).OrderBy(i => i));

        // done is always false, so the test passes only if Cendeu exits by itself within the
        // minute.
        Assert.True(RunUntil("src/Cendeu/Cendeu", () => false), "ends once a pass stores nothing");

        // The empty dias_atraso of 20111111112 is expected to be stored as 0.
        Assert.Equal("20111111112:0,20222222223:30", Query("SELECT string_agg(iden || ':' || dia_atraso, ',' ORDER BY iden) FROM cendeu"));
        Assert.Equal("20333333334", InMongo());

        mongo.InsertMany(new[] { Cendeu("20444444445", "201901", "1"), Cendeu("20555555556", "201902", "1") });
        // With the argument 201902, only 20555555556 of the new records is expected to move;
        // 20444444445, of 201901, stays in Mongo.
        Assert.True(RunUntil("src/Cendeu/Cendeu", () => false, "201902"));

        Assert.Equal("20111111112,20222222223,20555555556", Query("SELECT string_agg(iden, ',' ORDER BY iden) FROM cendeu"));
        Assert.Equal("20333333334,20444444445", InMongo());
    }

    [Fact]
    public void DevPdfMergeStoresTheCuitsOfEachServedDocument()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        page.AddText("CUIT 20111111112", 12, new PdfPoint(50, 700), font);
        page.AddText("Titular 27-33333333-4", 12, new PdfPoint(50, 680), font);
        // The same CUIT is written in two forms, with and without dashes, yet the expected list
        // holds it once.
        page.AddText("Conyuge 27333333334", 12, new PdfPoint(50, 660), font);
        File.WriteAllBytes(Path.Combine(StandInsFixture.Documents, "doc1.pdf"), builder.Build());
        // falta.pdf is never written, so the URL service answers SIN ARCHIVO for doc 2.
        Query("DELETE FROM imperium_pdf; INSERT INTO imperium_pdf (doc_id, path_previo) VALUES (1, 'doc1.pdf'), (2, 'falta.pdf')");

        // The result is ignored, so a run that is killed after a minute is still checked.
        RunUntil("src/DevPDFMerge/DevPDFMerge", () => false);

        Assert.Equal("1:0,20111111112,27333333334,0|2:88,0", Query("SELECT string_agg(doc_id || ':' || listacuit, '|' ORDER BY doc_id) FROM imperium_pdf"));
        // Once the run is done, the function is expected to return no rows.
        Assert.Equal(0L, Query("SELECT count(*) FROM imperium_pdf_extract_cuit()"));
    }
}
