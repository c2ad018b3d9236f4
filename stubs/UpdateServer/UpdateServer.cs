// Stand-in for the update server, which can't be had here. From a folder of client files it packs
// base.7z (with 7z from p7zip-full), writes manifest.json as the launcher reads it, computed anew
// from the folder on every request, and serves both, the files and, when given one, a launcher exe
// over HTTP on 127.0.0.1. Every request is recorded in requests.log.
// Run: UpdateServer.exe <client folder> <port> [<launcher exe> <launcher version>]
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CYLAVAN.Stubs;

public sealed class UpdateServer : IDisposable
{
    private const int GamePort = 55901;

    private readonly string _clientDir;
    private readonly string _workDir;
    private readonly string _archivePath;
    private readonly string? _launcherPath;
    private readonly string? _launcherVersion;
    private readonly HttpListener _listener = new();
    private readonly List<string> _requests = [];

    /// <summary>
    /// Port 0 takes a free one. The archive, manifest.json and requests.log go into workDir.
    /// </summary>
    public UpdateServer(string clientDir, string workDir, int port = 0, string? launcherPath = null, string? launcherVersion = null)
    {
        _clientDir = Path.GetFullPath(clientDir);
        _workDir = Path.GetFullPath(workDir);
        _launcherPath = launcherPath == null ? null : Path.GetFullPath(launcherPath);
        _launcherVersion = launcherVersion;
        Directory.CreateDirectory(_workDir);
        _archivePath = Path.Combine(_workDir, "base.7z");
        PackArchive();

        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = ServeAsync();
    }

    public string Url { get; }

    /// <summary>
    /// The paths asked for, in order.
    /// </summary>
    public IReadOnlyList<string> Requests
    {
        get { lock (_requests) return _requests.ToArray(); }
    }

    public static void Main(string[] args)
    {
        var clientDir = Path.GetFullPath(args[0]);
        var workDir = Path.Combine(Path.GetDirectoryName(clientDir)!, "server");
        using var server = new UpdateServer(clientDir, workDir, int.Parse(args[1]),
            args.Length > 3 ? args[2] : null, args.Length > 3 ? args[3] : null);
        Console.WriteLine($"Serving {clientDir} at {server.Url}; requests go to {Path.Combine(workDir, "requests.log")}");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// The archive is packed once at start; the manifest's file list follows later changes.
    /// </summary>
    private void PackArchive()
    {
        File.Delete(_archivePath);
        using var sevenZip = Process.Start(new ProcessStartInfo("7z", $"a -t7z -bd \"{_archivePath}\" .")
        {
            WorkingDirectory = _clientDir,
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        sevenZip.StandardOutput.ReadToEnd();
        sevenZip.WaitForExit();
        if (sevenZip.ExitCode != 0)
            throw new InvalidOperationException("7z failed with exit code " + sevenZip.ExitCode);
    }

    private string BuildManifest()
    {
        var files = Directory.GetFiles(_clientDir, "*", SearchOption.AllDirectories)
            .OrderBy(p => p, StringComparer.Ordinal)
            .Select(p => new Dictionary<string, object>
            {
                ["path"] = p.Substring(_clientDir.Length + 1).Replace('\\', '/'),
                ["size"] = new FileInfo(p).Length,
                ["sha256"] = Sha256(File.ReadAllBytes(p))
            })
            .ToList();
        var version = Sha256(Encoding.UTF8.GetBytes(string.Join(";", files.Select(f => f["path"] + "=" + f["sha256"])))).Substring(0, 12);

        var manifest = new Dictionary<string, object>
        {
            ["version"] = version,
            ["host"] = "127.0.0.1",
            ["port"] = GamePort,
            ["filesBaseUrl"] = Url + "files",
            ["baseArchive"] = "base.7z",
            ["baseSize"] = new FileInfo(_archivePath).Length,
            ["baseSha256"] = Sha256(File.ReadAllBytes(_archivePath)),
            ["files"] = files
        };
        if (_launcherPath != null)
        {
            manifest["launcherVersion"] = _launcherVersion!;
            manifest["launcherUrl"] = Url + "launcher/CYLAVAN.Launcher.exe";
            manifest["launcherSha256"] = Sha256(File.ReadAllBytes(_launcherPath));
        }

        var json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(Path.Combine(_workDir, "manifest.json"), json);
        return json;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
        lock (_requests)
        {
            _requests.Add(path);
            File.AppendAllText(Path.Combine(_workDir, "requests.log"), $"{DateTime.Now:HH:mm:ss} {context.Request.HttpMethod} {path}\n");
        }

        var response = context.Response;
        try
        {
            var filePath = path switch
            {
                "/base.7z" => _archivePath,
                "/launcher/CYLAVAN.Launcher.exe" => _launcherPath,
                _ when path.StartsWith("/files/", StringComparison.Ordinal) => Path.Combine(_clientDir, path.Substring("/files/".Length)),
                _ => null
            };
            using Stream? body = path switch
            {
                "/manifest.json" => new MemoryStream(Encoding.UTF8.GetBytes(BuildManifest())),
                "/stats/launch" => new MemoryStream(Encoding.UTF8.GetBytes("counted")),
                _ => filePath != null && File.Exists(filePath) ? File.OpenRead(filePath) : null
            };
            if (body == null)
            {
                response.StatusCode = 404;
                return;
            }

            response.ContentLength64 = body.Length;
            body.CopyTo(response.OutputStream);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(path + ": " + ex.Message);
            response.StatusCode = 500;
        }
        finally
        {
            response.Close();
        }
    }

    private static string Sha256(byte[] data)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    public void Dispose() => _listener.Close();
}
