// Stands in for the module download server: serves the files of one folder over HTTP on
// 127.0.0.1 (GET and HEAD, Content-Length always, byte ranges "bytes=a-b" / "bytes=a-" / "bytes=-n"
// answered with 206 unless started with --no-ranges, then 200 with the whole file).
// Usage: mono ModuleServer.exe FOLDER [--port N] [--no-ranges]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public class ModuleServer
{
    readonly HttpListener listener = new HttpListener();
    readonly string root;
    readonly bool ignoreRanges;

    public string Url { get; }

    ModuleServer(string folder, int port, bool ignoreRanges)
    {
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);
        root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        this.ignoreRanges = ignoreRanges;
        Url = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Url);
    }

    /// <summary>Starts serving FOLDER on 127.0.0.1:PORT; returns once the listener accepts requests.</summary>
    public static ModuleServer Start(string folder, int port, bool ignoreRanges)
    {
        var server = new ModuleServer(folder, port, ignoreRanges);
        server.listener.Start();
        new Thread(server.AcceptLoop) { IsBackground = true, Name = "ModuleServer" }.Start();
        return server;
    }

    /// <summary>A loopback port free right now (TcpListener on port 0).</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Stop()
    {
        try { listener.Stop(); listener.Close(); } catch (ObjectDisposedException) { }
    }

    void AcceptLoop()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = listener.GetContext(); }
            catch (Exception) { return; } // listener stopped
            // Each request on the thread pool, so parallel range requests are served together.
            ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        try
        {
            string rel = Uri.UnescapeDataString(req.Url.AbsolutePath).TrimStart('/');
            string path = Path.GetFullPath(Path.Combine(root, rel));
            bool head = req.HttpMethod == "HEAD";
            res.ContentLength64 = 0;
            if (req.HttpMethod != "GET" && !head) { res.StatusCode = 405; return; }
            if (!path.StartsWith(root, StringComparison.Ordinal) || !File.Exists(path)) { res.StatusCode = 404; return; }
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long size = file.Length, start = 0, end = size - 1;
                string range = ignoreRanges ? null : req.Headers["Range"];
                res.ContentType = "application/octet-stream";
                res.AddHeader("Accept-Ranges", ignoreRanges ? "none" : "bytes");
                if (range != null && TryParseRange(range, size, out start, out end))
                {
                    res.StatusCode = start < 0 ? 416 : 206; // start < 0: unsatisfiable
                    res.AddHeader("Content-Range", start < 0 ? "bytes */" + size : "bytes " + start + "-" + end + "/" + size);
                    if (start < 0) return;
                }
                else { start = 0; end = size - 1; res.StatusCode = 200; }
                res.ContentLength64 = end - start + 1;
                if (head) return;
                file.Seek(start, SeekOrigin.Begin);
                var buffer = new byte[65536];
                long left = end - start + 1;
                while (left > 0)
                {
                    int read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    if (read <= 0) break;
                    res.OutputStream.Write(buffer, 0, read);
                    left -= read;
                }
            }
        }
        catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException)
        { } // client went away mid-transfer (the app's size check drops the body unread)
        finally { try { res.Close(); } catch (Exception) { } }
    }

    // Single range only. Returns false to ignore the header (malformed or several ranges: serve
    // the whole file); returns true with start = -1 when the range cannot be satisfied (416).
    static bool TryParseRange(string header, long size, out long start, out long end)
    {
        start = 0; end = size - 1;
        header = header.Trim();
        if (!header.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) || header.Contains(",")) return false;
        string[] parts = header.Substring(6).Split('-');
        if (parts.Length != 2) return false;
        string a = parts[0].Trim(), b = parts[1].Trim();
        long first, last;
        if (a.Length == 0) // suffix "bytes=-n": the last n bytes
        {
            if (!long.TryParse(b, out last) || last < 0) return false;
            start = last == 0 || size == 0 ? -1 : Math.Max(0, size - last);
            return true;
        }
        if (!long.TryParse(a, out first) || first < 0) return false;
        if (b.Length == 0) last = size - 1;
        else if (!long.TryParse(b, out last) || last < first) return false;
        if (first >= size) { start = -1; return true; }
        start = first; end = Math.Min(last, size - 1);
        return true;
    }

    public static int Main(string[] args)
    {
        string folder = null; int port = 8090; bool noRanges = false;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port" && i + 1 < args.Length) { if (!int.TryParse(args[++i], out port)) { folder = null; break; } }
            else if (args[i] == "--no-ranges") noRanges = true;
            else if (folder == null && !args[i].StartsWith("--")) folder = args[i];
            else { folder = null; break; }
        }
        if (folder == null)
        {
            Console.Error.WriteLine("usage: mono ModuleServer.exe FOLDER [--port N] [--no-ranges]");
            return 2;
        }
        ModuleServer server;
        try { server = Start(folder, port, noRanges); }
        catch (Exception e) { Console.Error.WriteLine("ModuleServer: " + e.Message); return 1; } // no folder, port taken
        Console.WriteLine("ModuleServer serving " + folder + " on " + server.Url);
        var done = new ManualResetEvent(false);
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); }; // Ctrl+C: clean stop
        done.WaitOne();
        server.Stop();
        return 0;
    }
}
