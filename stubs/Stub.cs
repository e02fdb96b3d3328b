// Stand-in, on 127.0.0.1, for the web services the program reads, which can't be reached here:
// the count API (GET .../api/v1/get/KEY and .../api/v1/hit/KEY, counts kept in memory and seeded
// from a file of "key value" lines) and, for every other path, the file of that name from a folder
// (the version table dw_version.txt and the statistics reply of the maker's web app).
// Usage: mono Stub.exe PORT FOLDER [COUNTS]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

static class Stub {
    static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();

    static void Main(string[] args) {
        if (args.Length > 2)
            foreach (string ln in File.ReadAllLines(args[2])) {
                string[] f = ln.Split(' ');
                if (f.Length == 2) Counts[f[0]] = int.Parse(f[1]);
            }
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("stub on 127.0.0.1:" + args[0]);
        while (true) {
            HttpListenerContext c = listener.GetContext();
            new Thread(delegate() { Answer(c, args[1]); }).Start();
        }
    }

    static void Answer(HttpListenerContext c, string folder) {
        string path = c.Request.Url.AbsolutePath, body = null;
        int api = path.IndexOf("/api/v1/", StringComparison.Ordinal);
        if (api >= 0) {
            string[] f = path.Substring(api + 8).Split(new[] { '/' }, 2);
            int n;
            lock (Counts) {
                if (f[0] == "hit") Counts[f[1]] = (Counts.TryGetValue(f[1], out n) ? n : 0) + 1;
                if ((f[0] == "get" || f[0] == "hit") && Counts.TryGetValue(f[1], out n)) body = "{\"key\":\"" + f[1] + "\",\"value\":" + n + "}";
            }
        } else {
            string file = Path.Combine(folder, Path.GetFileName(path));
            if (File.Exists(file)) body = File.ReadAllText(file, Encoding.UTF8);
        }
        byte[] b = Encoding.UTF8.GetBytes(body ?? "not found");
        c.Response.StatusCode = body == null ? 404 : 200;
        c.Response.ContentType = "text/plain; charset=utf-8";
        c.Response.KeepAlive = false;
        c.Response.OutputStream.Write(b, 0, b.Length);
        c.Response.Close();
    }
}
