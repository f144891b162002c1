// Stand-in for the game's patch server, for runs and tests here: publishes a folder as release N
// over HTTP on this machine, at the BaseUrl of the launcher's settings. GET BaseUrl/manifest.json
// answers the signed envelope {payload, signature} that PatchCore.Verify reads, built from the
// folder at that moment and signed with patch-key.xml (SHA-256, PKCS#1 v1.5); GET BaseUrl/blobs/SHA
// answers the bytes of the file that the last manifest listed under that hash; anything else 404.
// Use: mono PatchServer.exe FOLDER RELEASE [BASEURL] [KEYFILE]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class PatchServer {
    static int Main(string[] a) {
        if (a.Length < 2) { Console.Error.WriteLine("PatchServer.exe FOLDER RELEASE [BASEURL] [KEYFILE]"); return 1; }
        string folder = Path.GetFullPath(a[0]).TrimEnd(Path.DirectorySeparatorChar), baseUrl = a.Length > 2 ? a[2] : "http://127.0.0.1:18081/obvodex/patch-v3/";
        string keyFile = a.Length > 3 ? a[3] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "patch-key.xml");
        string key = File.ReadAllText(keyFile); key = key.Substring(key.IndexOf("<RSAKeyValue>"));
        int release = int.Parse(a[1]);
        var blobs = new Dictionary<string, string>();
        var listener = new HttpListener(); listener.Prefixes.Add(baseUrl); listener.Start();
        Console.WriteLine("PATCH_SERVER " + baseUrl + " release=" + release + " folder=" + folder);
        string path = new Uri(baseUrl).AbsolutePath;
        while (true) {
            var ctx = listener.GetContext(); byte[] body = null;
            try {
                string asked = ctx.Request.Url.AbsolutePath;
                if (asked == path + "manifest.json") body = Encoding.UTF8.GetBytes(Manifest(folder, release, key, blobs));
                else if (asked.StartsWith(path + "blobs/")) { string p; lock (blobs) blobs.TryGetValue(asked.Substring(path.Length + 6), out p); if (p != null && File.Exists(p)) body = File.ReadAllBytes(p); }
            } catch (Exception x) { Console.Error.WriteLine(x.Message); }
            Console.WriteLine(ctx.Request.Url.AbsolutePath + " " + (body == null ? 404 : 200));
            ctx.Response.StatusCode = body == null ? 404 : 200;
            if (body != null) { ctx.Response.ContentLength64 = body.Length; ctx.Response.OutputStream.Write(body, 0, body.Length); }
            ctx.Response.Close();
        }
    }

    static string Manifest(string folder, int release, string key, Dictionary<string, string> blobs) {
        var files = new List<object>();
        lock (blobs) {
            blobs.Clear();
            foreach (string f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)) {
                string sha;
                using (var h = SHA256.Create()) using (var s = File.OpenRead(f)) sha = BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
                blobs[sha] = f;
                files.Add(new Dictionary<string, object> { { "path", f.Substring(folder.Length + 1).Replace('\\', '/') }, { "size", new FileInfo(f).Length }, { "sha256", sha } });
            }
        }
        DateTime now = DateTime.UtcNow;
        var m = new Dictionary<string, object> { { "app", "obvodex" }, { "protocol", 2369 }, { "release", release },
            { "created", now.ToString("yyyy-MM-ddTHH:mm:ssZ") }, { "expires", now.AddDays(90).ToString("yyyy-MM-ddTHH:mm:ssZ") },
            { "notes", "Release " + release + " (patch-server stand-in)" }, { "files", files } };
        byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(m));
        using (var rsa = new RSACryptoServiceProvider(new CspParameters(24))) {
            rsa.PersistKeyInCsp = false; rsa.FromXmlString(key);
            byte[] sig = rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
            return new JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(sig) } });
        }
    }
}
