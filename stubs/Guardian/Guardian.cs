// Stand-in for the guardian, the local protection engine that the agent talks to on
// http://127.0.0.1:7734/. It holds only what the agent calls: the status, the findings that the
// clipboard guard posts (kept in memory) and a plain dashboard that lists them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ObdeRa.Stubs;

public sealed class Guardian : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<string> _findings = new();

    public static void Main()
    {
        using var guardian = new Guardian();
        guardian.Start();
        Console.WriteLine("Guardian listening on http://127.0.0.1:7734/");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>The findings received, as posted (JSON), oldest first.</summary>
    public IReadOnlyList<string> Findings
    {
        get { lock (_findings) return _findings.ToArray(); }
    }

    public void Start()
    {
        _listener.Prefixes.Add("http://127.0.0.1:7734/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try { Handle(ctx); }
            catch { ctx.Response.StatusCode = 500; }
            ctx.Response.Close();
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var path = req.Url.AbsolutePath;
        if (req.HttpMethod == "GET" && path == "/api/status")
            Write(ctx, "application/json", JsonSerializer.Serialize(new { status = "running", findings = Findings.Count }));
        else if (req.HttpMethod == "POST" && path == "/api/local-finding")
        {
            using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
            var json = reader.ReadToEnd();
            using (JsonDocument.Parse(json)) { } // only well-formed findings are kept
            lock (_findings) _findings.Add(json);
            Write(ctx, "application/json", "{\"ok\":true}");
        }
        else if (req.HttpMethod == "GET" && path == "/")
            Write(ctx, "text/html; charset=utf-8", Dashboard());
        else ctx.Response.StatusCode = 404;
    }

    private string Dashboard()
    {
        var html = new StringBuilder("<!doctype html><html><head><meta charset=utf-8><title>ObdeRa</title></head><body><h1>Findings</h1>");
        var findings = Findings.Reverse().ToList();
        if (findings.Count == 0) html.Append("<p>No findings.</p>");
        foreach (var json in findings)
        {
            using var doc = JsonDocument.Parse(json);
            html.Append("<div><p><b>").Append(Field(doc, "severity")).Append("</b> ").Append(Field(doc, "name"))
                .Append("</p><p>").Append(Field(doc, "whyDangerous")).Append("</p></div>");
        }
        return html.Append("</body></html>").ToString();
    }

    private static string Field(JsonDocument doc, string name) =>
        WebUtility.HtmlEncode(doc.RootElement.TryGetProperty(name, out var v) ? v.ToString() : "");

    private static void Write(HttpListenerContext ctx, string type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    public void Dispose() => _listener.Close();
}
