// Stand-in for the padron service and the document-URL service: HTTP on 127.0.0.1:8080.
//   /padron?cuit=N           the person of padron.txt in the padron's text layout, or FAILURE when unknown
//   /url-pdf?variable2=PATH  the URL at which it serves <folder>/PATH, or SIN ARCHIVO when the folder lacks it
//   /archivos/PATH           that file, gzipped when the request accepts gzip
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

static class HttpServices
{
    const string Url = "http://127.0.0.1:8080/";

    public static void Start(string folder)
    {
        var persons = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "padron.txt")).Skip(1)
            .Select(line => line.Split(';')).ToDictionary(fields => fields[0]);
        var listener = new HttpListener();
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Answer(context, persons, folder));
            }
        }) { IsBackground = true }.Start();
    }

    static void Answer(HttpListenerContext context, Dictionary<string, string[]> persons, string folder)
    {
        var request = context.Request;
        string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
        byte[] body;
        if (path == "/padron")
        {
            string cuit = request.QueryString["cuit"] ?? "";
            body = Encoding.UTF8.GetBytes(persons.TryGetValue(cuit, out var p)
                ? "{\"persona\" : {\"idPersona\" : " + cuit + ", \"nombre\" : \"" + p[1] + "\""
                  + Field("fechaNacimiento", p[2]) + Field("fechaFallecimiento", p[3]) + Field("claveInactivaAsociada", p[4]) + "}}"
                : "{\"errorConstancia\" : \"SOAP FAILURE: no existe persona con ese Id\"}");
        }
        else if (path == "/url-pdf")
        {
            string file = request.QueryString["variable2"] ?? "";
            body = Encoding.UTF8.GetBytes(File.Exists(Path.Combine(folder, file)) ? Url + "archivos/" + file : "SIN ARCHIVO");
        }
        else if (path.StartsWith("/archivos/") && File.Exists(Path.Combine(folder, path.Substring(10))))
        {
            body = File.ReadAllBytes(Path.Combine(folder, path.Substring(10)));
            if ((request.Headers["Accept-Encoding"] ?? "").Contains("gzip"))
            {
                var gzipped = new MemoryStream();
                using (var gzip = new GZipStream(gzipped, CompressionLevel.Optimal)) gzip.Write(body);
                body = gzipped.ToArray();
                context.Response.AddHeader("Content-Encoding", "gzip");
            }
        }
        else
        {
            context.Response.StatusCode = 404;
            body = new byte[0];
        }
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    static string Field(string name, string value) => value == "" ? "" : ", \"" + name + "\" : \"" + value + "\"";
}
