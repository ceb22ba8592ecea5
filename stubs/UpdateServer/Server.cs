// Stand-in for the game's download server and the publisher that fills it (the real ones and their signing key
// can't be had here). It signs the manifest of a game folder with a fresh Ed25519 key and serves it, with the
// files, on 127.0.0.1 as the launcher reads them.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace UpdateServer;

/// <summary>
/// Publishes a game folder as schema 2 (manifest.signed, blobs/&lt;sha256&gt;) or 1 (manifest.json with its .sig, the
/// loose tree), and a launcher.signed where a launcher exe is given. It serves from Start until it is disposed.
/// </summary>
public sealed class Server : IDisposable
{
    /// <summary>
    /// The HTTP method is never checked, so any method on a known path gets the body, and the path
    /// is matched exactly after unescaping, with no query string.
    /// </summary>
    readonly HttpListener listener = new();
    readonly Ed25519PrivateKeyParameters key = new(new SecureRandom());
    readonly Dictionary<string, Func<byte[]>> routes = new();

    public string BaseUrl { get; }
    public string PubKeyHex { get; }
    public ConcurrentQueue<string> Requests { get; } = new();

    public Server(string gameDir, int port = 0, string version = "1", int schema = 2, string? launcher = null, string launcherVersion = "")
    {
        if (port == 0) { var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop(); }
        BaseUrl = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(BaseUrl);
        PubKeyHex = Convert.ToHexStringLower(key.GeneratePublicKey().GetEncoded());

        var files = new List<object>();
        long totalBytes = 0;
        foreach (var file in Directory.EnumerateFiles(gameDir, "*", SearchOption.AllDirectories).Order())
        {
            var path = Path.GetRelativePath(gameDir, file).Replace('\\', '/');
            var size = new FileInfo(file).Length;
            var sha256 = Hash(file);
            files.Add(new { path, size, sha256 });
            totalBytes += size;
            routes[schema < 2 ? path : "blobs/" + sha256] = () => File.ReadAllBytes(file);
        }
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema, app = "AI Digital Human Lab", version, launch = "AILab.exe",
            totalBytes, fileCount = files.Count, files
        });
        if (schema < 2)
        {
            routes["manifest.json"] = () => manifest;
            routes["manifest.json.sig"] = () => Encoding.ASCII.GetBytes(Sign(manifest));
        }
        else routes["manifest.signed"] = () => Signed(manifest);

        if (launcher != null)
        {
            var url = "launcher/" + Path.GetFileName(launcher);
            var info = JsonSerializer.SerializeToUtf8Bytes(new { version = launcherVersion, url, size = new FileInfo(launcher).Length, sha256 = Hash(launcher) });
            routes["launcher.signed"] = () => Signed(info);
            routes[url] = () => File.ReadAllBytes(launcher);
        }
    }

    static string Hash(string file) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));

    string Sign(byte[] data)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(data, 0, data.Length);
        return Convert.ToHexStringLower(signer.GenerateSignature());
    }

    byte[] Signed(byte[] json) => [.. Encoding.ASCII.GetBytes(Sign(json) + "\n"), .. json];

    public Server Start()
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Serve(context));
            }
        });
        return this;
    }

    void Serve(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var path = Uri.UnescapeDataString(request.Url!.AbsolutePath.TrimStart('/'));
        var range = request.Headers["Range"];
        try
        {
            if (!routes.TryGetValue(path, out var read)) { response.StatusCode = 404; return; }
            var body = read();
            long from = 0;
            // Only the open form bytes=N- is honoured. A Range header of any other form gets the
            // whole body with status 200, and a start past the end makes the write throw, which
            // answers 500.
            if (range != null && range.StartsWith("bytes=") && range.EndsWith('-'))
            {
                from = long.Parse(range[6..^1]);
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {from}-{body.Length - 1}/{body.Length}");
            }
            response.ContentLength64 = body.Length - from;
            response.OutputStream.Write(body, (int)from, (int)(body.Length - from));
        }
        catch (Exception) { response.StatusCode = 500; }
        finally
        {
            var line = $"{request.HttpMethod} /{path}{(range is null ? "" : " Range: " + range)} {response.StatusCode}";
            Requests.Enqueue(line);
            Console.WriteLine(line);
            try { response.Close(); } catch (Exception) { }
        }
    }

    public void Dispose() => listener.Close();
}
