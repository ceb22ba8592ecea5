/*
 * Installs, updates, verifies and starts a game from a remote base URL in a small Windows Forms
 * window. When the form is shown it either waits for an Install click or runs RunSync. RunSync
 * first tries to replace the launcher exe with a newer signed build, then fetches an
 * Ed25519-signed manifest and checks local files against a size, mtime and hash cache. It then
 * downloads missing or changed files in parallel into resumable .part files, removes stale
 * archives, and registers shortcuts and an uninstall entry. Worker tasks add to the shared done
 * counter with Interlocked while a 500 ms UI timer reads it for progress, and the current Mode
 * decides what the single action button does.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using static System.Text.Encoding;

namespace LabLauncher;

public sealed class MainForm : Form
{
    static readonly string[] Args = Environment.GetCommandLineArgs();
    /// <summary>
    /// Returns the text after "name=" from the first argument that starts with it, ignoring case;
    /// for example "--dir=D:\Games" with name "--dir" yields "D:\Games", because the slice skips
    /// name.Length + 1 characters. It returns null when no argument matches and an empty string for
    /// "--dir=".
    /// </summary>
    static string? Arg(string name)
    {
        string? a = Args.FirstOrDefault(a => a.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase));
        return a is null ? null : a[(name.Length + 1)..];
    }

    static readonly string BaseUrl = Arg("--base") ?? "https://download.example/lab/win/";
    /// <summary>
    /// Any --base or --dir override counts as test mode, which allows the --pubkey override and
    /// stops config, shortcuts and registry entries from being written.
    /// </summary>
    static readonly bool TestMode = Arg("--base") is not null || Arg("--dir") is not null;
    static readonly bool Auto = Args.Contains("--auto", StringComparer.OrdinalIgnoreCase);

    const string PubKeyHex = "7d39cd06b2970d20503eaa69afbca69c027502aba1f6e3a62195fd89b9c52ae5";
    /// <summary>
    /// The hex key is parsed on every Ed25519Ok call, so a malformed --pubkey value only fails once
    /// verification runs.
    /// </summary>
    static readonly string KeyHex = (TestMode ? Arg("--pubkey") : null) ?? PubKeyHex;
    const string AppName = "AI Digital Human Lab";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AIDigitalHumanLab";
    /// <summary>
    /// This caps concurrent file downloads through the semaphore in RunSync, while the handler
    /// separately allows up to 16 connections per server.
    /// </summary>
    const int ParallelDownloads = 8;

    static readonly Color Bg = Color.FromArgb(14, 17, 24), PanelBg = Color.FromArgb(24, 28, 38), Accent = Color.FromArgb(0, 240, 255),
                          Muted = Color.FromArgb(150, 160, 180), Fg = Color.FromArgb(236, 240, 248), Bad = Color.FromArgb(240, 120, 120);

    static readonly HttpClient Http = CreateHttp();
    static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    static readonly Version SelfVersion = Norm(Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0));

    static string ConfigDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AIDigitalHumanLab-Launcher");
    static string ConfigPath => Path.Combine(ConfigDir, "config.json");
    static string DefaultDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);

    enum Mode { NeedInstall, Busy, Ready, Error, Offline }

    sealed class RangeIgnoredException : Exception { }

    // ---------- UI ----------
    readonly Label title = new(), status = new(), detail = new(), pathLabel = new(), version = new();
    readonly LinkLabel changeLink = new(), folderLink = new();
    readonly Button action = new();
    readonly ProgressPanel bar = new();
    readonly System.Windows.Forms.Timer tick = new() { Interval = 500 };
    /// <summary>
    /// Keyed by manifest-relative path, case-insensitively, and holds the size, mtime ticks and
    /// hash of the last verified content; worker tasks write to it through Remember, so it has to
    /// be concurrent.
    /// </summary>
    readonly ConcurrentDictionary<string, CacheEntry> cache = new(StringComparer.OrdinalIgnoreCase);

    string installDir = null!;
    Manifest? manifest;
    /// <summary>
    /// Only done is changed from worker threads, always through Interlocked; total, lastDone,
    /// lastTick and speed are touched on the UI thread.
    /// </summary>
    long total, done, lastDone; DateTime lastTick; double speed;
    /// <summary>
    /// Starting in Busy makes OnAction ignore clicks until the Shown handler sets a real mode.
    /// </summary>
    CancellationTokenSource? cts; Mode mode = Mode.Busy;

    static HttpClient CreateHttp()
    {
        // The client timeout is infinite because game files can take hours to download; time
        // limits come from per-call linked tokens instead, which are 30 s for the manifest, 20 s
        // and 15 min for self-update, and 60 s per stalled read. Decompression is off so received
        // bytes match manifest sizes, Range offsets and progress counts.
        var http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(20), MaxConnectionsPerServer = 16,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5), AutomaticDecompression = DecompressionMethods.None
        }) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.Add("User-Agent", "AIDigitalHumanLab-Launcher/2");
        return http;
    }

    public MainForm()
    {
        // Clean up the old exe left by self-update
        try { string old = Environment.ProcessPath! + ".old"; if (File.Exists(old)) File.Delete(old); } catch { }

        Text = AppName; FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        ClientSize = new Size(600, 300); StartPosition = FormStartPosition.CenterScreen;
        BackColor = Bg; ForeColor = Fg; Font = new Font("Segoe UI", 10f);
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }

        title.Text = AppName; title.Font = new Font("Segoe UI Semibold", 20f); title.ForeColor = Fg; title.SetBounds(28, 22, 540, 40);
        status.Font = new Font("Segoe UI", 11f); status.ForeColor = Fg; status.SetBounds(30, 74, 540, 24);
        bar.SetBounds(30, 108, 540, 14); bar.Track = PanelBg; bar.Fill = Accent;
        detail.ForeColor = Muted; detail.SetBounds(30, 128, 540, 22);
        pathLabel.ForeColor = Muted; pathLabel.SetBounds(30, 168, 440, 22); pathLabel.AutoEllipsis = true;
        changeLink.Text = "Change"; changeLink.LinkColor = Accent; changeLink.SetBounds(476, 168, 90, 22);
        changeLink.LinkClicked += (_, _) => ChooseFolder();
        folderLink.Text = "Open folder"; folderLink.LinkColor = Muted; folderLink.SetBounds(30, 252, 120, 22);
        folderLink.LinkClicked += (_, _) => { if (Directory.Exists(installDir)) Process.Start("explorer.exe", new[] { installDir }); };
        version.ForeColor = Muted; version.TextAlign = ContentAlignment.MiddleRight; version.SetBounds(250, 252, 320, 22);
        action.SetBounds(400, 200, 170, 44); action.FlatStyle = FlatStyle.Flat; action.FlatAppearance.BorderSize = 0;
        action.BackColor = Accent; action.ForeColor = Color.Black; action.Font = new Font("Segoe UI Semibold", 12f);
        action.Click += async (_, _) => await OnAction();

        Controls.AddRange([title, status, bar, detail, pathLabel, changeLink, folderLink, version, action]);
        tick.Tick += (_, _) => UpdateProgress();

        // The install folder comes from --dir first, then the saved config, then a folder under
        // LocalAppData\Programs.
        installDir = Arg("--dir") ?? LoadInstallDir() ?? DefaultDir;
        if (TestMode) Text = AppName + " [test]";

        // A sync starts on its own only with --auto, or outside test mode once a config file
        // exists from an earlier install; otherwise the window waits for the Install button.
        Shown += async (_, _) =>
        {
            if (Args.Contains("--uninstall")) { Uninstall(); return; }
            if (Auto || (!TestMode && File.Exists(ConfigPath))) await RunSync();
            else SetMode(Mode.NeedInstall, "Ready to install", "");
        };
        // Closing cancels the running sync; downloads stop, but their .part files stay on disk and
        // are resumed next time.
        FormClosing += (_, _) => cts?.Cancel();
    }

    /// <summary>
    /// For example, new Version(1, 2) has Build and Revision of -1 and becomes 1.2.0.0.
    /// </summary>
    static Version Norm(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>
    /// Every UI state change goes through here, so the label, button text, colors, link visibility
    /// and version line always agree with mode.
    /// </summary>
    void SetMode(Mode m, string st, string det)
    {
        mode = m;
        status.Text = st; detail.Text = det; status.ForeColor = m == Mode.Error ? Bad : Fg;
        pathLabel.Text = "Install folder: " + installDir;
        changeLink.Visible = m == Mode.NeedInstall;
        action.Enabled = m != Mode.Busy;
        action.Text = m switch { Mode.NeedInstall => "Install", Mode.Busy => "Working…", Mode.Error => "Retry", _ => "Play" };
        action.BackColor = m == Mode.Busy ? PanelBg : Accent;
        action.ForeColor = m == Mode.Busy ? Muted : Color.Black;
        // Leaving Busy stops the progress timer; the bar is filled only in modes where the
        // installed game can be played.
        if (m != Mode.Busy) { tick.Stop(); if (m is Mode.Ready or Mode.Offline) bar.Value = 1f; }
        version.Text = "Launcher " + SelfVersion.ToString(3) + (manifest is null ? "" : " · Game " + manifest.Version);
    }

    /// <summary>
    /// Busy has no case because the button is disabled then; NeedInstall saves the folder first, so
    /// later launches sync automatically.
    /// </summary>
    async Task OnAction()
    {
        switch (mode)
        {
            case Mode.NeedInstall: SaveInstallDir(); await RunSync(); break;
            case Mode.Error: await RunSync(); break;
            case Mode.Ready: case Mode.Offline: Launch(); break;
        }
    }

    void ChooseFolder()
    {
        using var dlg = new FolderBrowserDialog { Description = "Choose where to install AI Digital Human Lab", UseDescriptionForTitle = true, SelectedPath = installDir };
        // Cancelling the dialog keeps the current folder and mode unchanged.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        installDir = Path.Combine(dlg.SelectedPath, AppName);   // never dump files straight into a drive root
        SetMode(Mode.NeedInstall, "Ready to install", "");
    }

    /// <summary>
    /// Runs the steps in order: self-update, manifest, verify, free-space check, download, cleanup,
    /// shortcuts and saving the folder. Any step that returns early leaves the form in Error or
    /// Offline mode.
    /// </summary>
    async Task RunSync()
    {
        cts = new CancellationTokenSource();
        var ct = cts.Token;
        SetMode(Mode.Busy, "Checking for updates…", "");
        bar.Value = 0f;

        // When this returns true the new launcher process has started and this form is closing, so
        // nothing further may run.
        if (await TrySelfUpdate(ct)) return;       // new launcher found and reboot into it

        // If the manifest fails, an existing AILab.exe allows Offline mode with manifest still
        // null; without it the user gets Error and Retry.
        try { manifest = await FetchManifest(ct); }
        catch (Exception ex)
        {
            // If the game is already installed, it can still be played offline.
            if (File.Exists(Path.Combine(installDir, "AILab.exe")))
                SetMode(Mode.Offline, "Couldn't reach the update server — you can still play the installed version", ex.Message);
            else SetMode(Mode.Error, "Couldn't download the game manifest", ex.Message);
            return;
        }

        try
        {
            Directory.CreateDirectory(installDir);
            LoadCache();

            // A file is trusted if its size and mtime match the last verify; otherwise it is hashed again.
            var need = new ConcurrentBag<ManifestFile>();
            var unsure = new List<ManifestFile>();
            // A missing file or one with the wrong size goes straight to need. A cache hit with
            // the same size and mtime is settled by comparing hashes without reading the file.
            // Anything else, such as no cache entry or a newer mtime, is rehashed.
            foreach (var f in manifest.Files)
            {
                var fi = new FileInfo(DestFor(f));
                if (!fi.Exists || fi.Length != f.Size) { need.Add(f); continue; }
                if (cache.TryGetValue(f.Path, out var e) && e.Size == fi.Length)
                {
                    if (e.Mtime == fi.LastWriteTimeUtc.Ticks)
                    {
                        if (!string.Equals(e.Sha256, f.Sha256, StringComparison.OrdinalIgnoreCase)) need.Add(f);
                        continue;
                    }
                }
                unsure.Add(f);
            }

            if (unsure.Count > 0)
            {
                // Verification progress covers only the unsure files, and HashExisting adds each
                // block it reads to done.
                total = unsure.Sum(f => f.Size); done = 0;
                SetMode(Mode.Busy, "Verifying installed files…", "");
                lastDone = 0; lastTick = DateTime.UtcNow; speed = 0; tick.Start();
                using var gate = new SemaphoreSlim(4);   // don't thrash the disk
                await Task.WhenAll(unsure.Select(f => Task.Run(async () =>
                {
                    // The wait sits before the try, so Release runs only after the slot was
                    // actually taken.
                    await gate.WaitAsync(ct); try
                    {
                        var dest = DestFor(f);
                        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                        await HashExisting(dest, h, ct, countProgress: true);
                        if (System.Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant() == f.Sha256.ToLowerInvariant())
                            Remember(f, dest);
                        else need.Add(f);
                    } finally { gate.Release(); }
                }, ct)));
                // Saving here keeps the new cache entries even if the download phase below is
                // cancelled, so those files are not rehashed next run.
                tick.Stop(); SaveCache();
            }
            var todo = need.ToList();

            // Say how much and check space before downloading
            bool first = todo.Count == manifest.Files.Count;
            if (todo.Count > 0)
            {
                total = 0; done = 0;
                // Existing .part bytes count as already done, capped at the file size; a 100 MB
                // file with a 40 MB .part adds 100 MB to total and 40 MB to done, so the bar
                // starts at the resume point.
                foreach (var f in todo) { total += f.Size; var p = new FileInfo(DestFor(f) + ".part"); if (p.Exists) done += Math.Min(p.Length, f.Size); }
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(installDir))!);
                var free = drive.AvailableFreeSpace;
                long needed = total - done;
                // Requires the remaining bytes plus 512 MB of headroom; for example, 10 GB still
                // needed with 10.3 GB free fails this check.
                if (free < needed + 512L * 1024 * 1024)
                {
                    SetMode(Mode.Error, "Not enough disk space", $"Needs {Gb(needed)} more; {Gb(free)} free on {Path.GetPathRoot(installDir)}");
                    return;
                }

                SetMode(Mode.Busy, first ? "Downloading the game…" : "Updating to " + manifest.Version + "…", "");
                lastDone = done; lastTick = DateTime.UtcNow; speed = 0; tick.Start();
                using var gate = new SemaphoreSlim(ParallelDownloads);
                // Largest files start first, so a big file does not begin last and leave one long
                // download at the end.
                try { await Task.WhenAll(todo.OrderByDescending(f => f.Size).Select(f =>
                        Task.Run(async () => { await gate.WaitAsync(ct); try { await DownloadOne(f, ct); } finally { gate.Release(); } }, ct))); }
                finally { tick.Stop(); SaveCache(); }
            }

            CleanExtraneous();             // Unreal refuses a mount with leftover loose archives
            // Saved again because CleanExtraneous removes cache entries for files that were
            // deleted.
            SaveCache();
            InstallShortcuts();
            SaveInstallDir();
            SetMode(Mode.Ready, "Ready to play",
                    todo.Count == 0 ? "Up to date · game " + manifest.Version : $"{todo.Count:N0} file(s) updated · game {manifest.Version}");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { tick.Stop(); SetMode(Mode.Error, "Download interrupted — press Retry to continue where it stopped", ex.Message); }
    }

    // [128 hex][\n][json] with a valid Ed25519 signature over exactly the json bytes
    static byte[] VerifySigned(byte[] raw)
    {
        // The first newline must be at offset 128, meaning a 64-byte signature in hex; a missing
        // newline gives -1 and an earlier one fails too, so unsigned JSON is rejected before any
        // parsing.
        int nl = Array.IndexOf(raw, (byte)'\n');
        if (nl != 128) throw new InvalidDataException("not a signed document");
        var sig = System.Convert.FromHexString(ASCII.GetString(raw, 0, 128));
        var payload = raw.AsSpan(nl + 1).ToArray();
        if (!Ed25519Ok(payload, sig)) throw new InvalidDataException("signature is not valid");
        return payload;
    }

    /// <summary>
    /// Uses the BouncyCastle verifier, where Init(false, ...) selects verification with the public
    /// key at offset 0 of the decoded hex.
    /// </summary>
    static bool Ed25519Ok(byte[] payload, byte[] sig)
    {
        var v = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
        v.Init(false, new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(System.Convert.FromHexString(KeyHex), 0));
        v.BlockUpdate(payload, 0, payload.Length);
        return v.VerifySignature(sig);
    }

    // Bypass intermediary caches. Authenticity comes from signature+hash,
    // not the URL, so the cache-buster is free.
    static string Bust => "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// A 404 returns null so callers can tell "not published" from a failure; any other error
    /// status throws.
    /// </summary>
    static async Task<byte[]?> TryGetBytes(string url, CancellationToken ct)
    {
        using var resp = await Http.GetAsync(url, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Both paths verify the signature over the exact bytes before deserializing, so the manifest
    /// is only parsed after it has been authenticated.
    /// </summary>
    async Task<Manifest> FetchManifest(CancellationToken outer)
    {
        // The whole fetch is capped — a launcher that spins forever must never happen.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(outer);
        limit.CancelAfter(TimeSpan.FromSeconds(30));
        var ct = limit.Token;

        byte[] payload;
        var signed = await TryGetBytes(BaseUrl + "manifest.signed" + Bust, ct);
        // A 404 on the combined file switches to the separate manifest.json and hex .sig pair; any
        // other failure throws to RunSync.
        if (signed != null) payload = VerifySigned(signed);
        else
        {
            // fallback for an older publish
            payload = await Http.GetByteArrayAsync(BaseUrl + "manifest.json" + Bust, ct);
            var sig = (await Http.GetStringAsync(BaseUrl + "manifest.json.sig" + Bust, ct)).Trim();
            if (!Ed25519Ok(payload, System.Convert.FromHexString(sig)))
                throw new InvalidDataException("manifest signature is not valid");
        }
        return JsonSerializer.Deserialize<Manifest>(payload, JsonOpts)
               ?? throw new InvalidDataException("empty manifest");
    }

    // ---------- self-update: the launcher fixes itself ----------
    async Task<bool> TrySelfUpdate(CancellationToken outer)
    {
        // Returns true only after the replacement exe has been started and Close called; every
        // failure returns false so the game sync continues with the running launcher.
        if (Args.Contains("--no-self-update", StringComparer.OrdinalIgnoreCase)) return false;
        string? self = Environment.ProcessPath;
        if (string.IsNullOrEmpty(self)) return false;

        LauncherInfo? info;
        try
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(outer);
            limit.CancelAfter(TimeSpan.FromSeconds(20));
            var raw = await TryGetBytes(BaseUrl + "launcher.signed" + Bust, limit.Token);
            if (raw == null) return false;
            info = JsonSerializer.Deserialize<LauncherInfo>(VerifySigned(raw), JsonOpts);
        }
        catch { return false; }   // no internet or no metadata: just run what we have
        // Only a strictly newer normalized version triggers an update; an equal or older one is
        // ignored.
        if (info is null || !Version.TryParse(info.Version, out var theirs) || Norm(theirs) <= SelfVersion) return false;

        string tmp = self + ".new", old = self + ".old";
        try
        {
            SetMode(Mode.Busy, "Updating the launcher to " + info.Version + "…", "");
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(outer);
            limit.CancelAfter(TimeSpan.FromMinutes(15));   // a few MB; never longer
            // A URL that does not start with http is treated as relative to BaseUrl.
            var url = info.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? info.Url : BaseUrl + info.Url;
            var bytes = await Http.GetByteArrayAsync(url + Bust, limit.Token);
            // The downloaded bytes must match the size and SHA-256 from the signed launcher info,
            // otherwise the update is dropped and nothing is written.
            if (bytes.Length != info.Size || System.Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != info.Sha256.ToLowerInvariant())
                return false;

            await File.WriteAllBytesAsync(tmp, bytes, limit.Token);
            // The sequence is to write .new, rename the running exe to .old, then move .new into
            // its place; if that last move fails, .old is moved back so an exe exists at the
            // original path. The constructor deletes .old on the next start.
            if (File.Exists(old)) File.Delete(old);
            // Windows lets a running exe be renamed, not overwritten
            File.Move(self, old);
            try { File.Move(tmp, self); } catch { File.Move(old, self); throw; }

            var next = new ProcessStartInfo(self) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(self)! };
            // All original arguments except the exe path itself are forwarded, so switches like
            // --auto still apply in the new process.
            foreach (var a in Args.Skip(1)) next.ArgumentList.Add(a);
            Process.Start(next);
            Close();
            return true;
        }
        catch { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } return false; }
    }

    string DestFor(ManifestFile f) => DestFor(f.Path);
    /// <summary>
    /// Resolves a manifest path under installDir and rejects anything that escapes it; for example
    /// "../x.dll" resolves outside and throws. The separator is appended so "C:\Game2\a" does not
    /// pass as being inside "C:\Game".
    /// </summary>
    string DestFor(string relPath)
    {
        var dest = Path.GetFullPath(Path.Combine(installDir, relPath.Replace('/', Path.DirectorySeparatorChar)));
        if (!dest.StartsWith(Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("bad path in manifest: " + relPath);
        return dest;
    }

    /// <summary>
    /// Schema 2 and later fetch content-addressed blobs named by the lowercase hash, so files with
    /// identical content share one URL; older schemas escape each path segment into the loose tree.
    /// </summary>
    string UrlFor(ManifestFile f)
    {
        var m = manifest;
        if (m is null || m.Schema < 2)   // an older manifest pointed at the loose tree
            return BaseUrl + string.Join("/", f.Path.Split('/').Select(Uri.EscapeDataString));
        return BaseUrl + "blobs/" + f.Sha256.ToLowerInvariant();
    }

    /// <summary>
    /// Retries a single file until its hash matches, resuming from whatever .part data exists; on
    /// success the file is renamed into place and remembered in the cache.
    /// </summary>
    async Task DownloadOne(ManifestFile f, CancellationToken ct)
    {
        var dest = DestFor(f);
        var part = dest + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

        int attempt = 0;
        while (true)
        {
            try
            {
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                // An oversized .part is discarded, and the bytes RunSync already counted for it
                // (capped at the file size) are taken back out of done.
                if (have > f.Size) { Interlocked.Add(ref done, -Math.Min(have, f.Size)); File.Delete(part); have = 0; }

                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // Existing bytes are hashed first so the final digest covers the whole file; they
                // are not counted again because RunSync already added them to done.
                if (have > 0) await HashExisting(part, hash, ct, countProgress: false);
                else if (!File.Exists(part)) await File.Create(part).DisposeAsync();

                // When the .part is already full size no request is sent and only the hash check
                // below decides.
                if (have < f.Size)
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, UrlFor(f));
                    if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
                    using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                    // A 200 reply to a Range request carries the whole body, and appending it
                    // would corrupt the file, so the part is restarted from zero.
                    if (have > 0 && resp.StatusCode == HttpStatusCode.OK) throw new RangeIgnoredException();
                    resp.EnsureSuccessStatusCode();
                    using var net = await resp.Content.ReadAsStreamAsync(ct);
                    using var fs = new FileStream(part, FileMode.Append, FileAccess.Write, FileShare.None, 1 << 20, true);
                    var buf = new byte[1 << 20];
                    while (true)
                    {
                        // Each read gets its own 60-second timer; a timeout that is not a user
                        // cancel becomes an IOException so the retry loop resumes with Range.
                        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        stall.CancelAfter(TimeSpan.FromSeconds(60));
                        int n;
                        try { n = await net.ReadAsync(buf, stall.Token); }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        { throw new IOException("download stalled"); }   // retried; +Range resumes
                        if (n == 0) break;
                        await fs.WriteAsync(buf.AsMemory(0, n), ct);
                        hash.AppendData(buf, 0, n);
                        Interlocked.Add(ref done, n);
                    }
                }

                if (System.Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != f.Sha256.ToLowerInvariant())
                    throw new InvalidDataException("checksum mismatch: " + f.Path);   // the partial file is discarded and fetched again
                // Any older copy is removed first, because the move does not overwrite.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(part, dest);
                Remember(f, dest);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (++attempt < 6)
            {
                // Only hash failures and ignored ranges discard the .part and subtract its bytes
                // from done; network errors keep it so the next attempt resumes.
                if (ex is InvalidDataException or RangeIgnoredException)
                    try { Interlocked.Add(ref done, -Math.Min(new FileInfo(part).Length, f.Size)); File.Delete(part); } catch { }
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 * attempt)), ct);
            }
        }
    }

    /// <summary>
    /// Feeds a file into the caller's running hash in 1 MB blocks and optionally adds each block to
    /// done.
    /// </summary>
    async Task HashExisting(string path, IncrementalHash hash, CancellationToken ct, bool countProgress)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
        var buf = new byte[1 << 20];
        int n;
        while ((n = await fs.ReadAsync(buf, ct)) > 0)
        {
            hash.AppendData(buf, 0, n);
            if (countProgress) Interlocked.Add(ref done, n);
        }
    }

    /// <summary>
    /// Records size and mtime right after verification so the next run can trust the file without
    /// reading it.
    /// </summary>
    void Remember(ManifestFile f, string dest)
    {
        var fi = new FileInfo(dest);
        cache[f.Path] = new CacheEntry { Size = fi.Length, Mtime = fi.LastWriteTimeUtc.Ticks, Sha256 = f.Sha256.ToLowerInvariant() };
    }

    // ---------- disk cache (scan local, download only the difference) ----------
    string StatePath => Path.Combine(installDir, "launcher", "state.json");

    /// <summary>
    /// The state lives inside the install folder, so a newly chosen folder starts with an empty
    /// cache.
    /// </summary>
    void LoadCache()
    {
        cache.Clear();
        try
        {
            var loaded = JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(File.ReadAllBytes(StatePath), JsonOpts);
            if (loaded != null) foreach (var kv in loaded) cache[kv.Key] = kv.Value;
        }
        catch { /* first run or corrupt: the size check protects against false hits */ }
    }

    /// <summary>
    /// Writes a temp file and moves it over the old one, so an interrupted write does not leave
    /// half a state file; any failure is ignored.
    /// </summary>
    void SaveCache()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            var tmp = StatePath + ".tmp";
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, CacheEntry>(cache)));
            File.Move(tmp, StatePath, true);
        }
        catch { }
    }

    // A loose .pak/.utoc/.ucas from another update would be mounted by the game
    // and break the build. Remove what this version doesn't own.
    void CleanExtraneous()
    {
        // Files tracked in the cache but absent from this manifest are deleted along with their
        // entries.
        if (manifest is null || !Directory.Exists(installDir)) return;
        var want = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        foreach (var path in cache.Keys.ToList())
            if (!want.Contains(path)) { try { File.Delete(DestFor(path)); } catch { } cache.TryRemove(path, out _); }

        // Archives anywhere under the tree that the current manifest doesn't list.
        var keep = new HashSet<string>(manifest.Files.Select(DestFor), StringComparer.OrdinalIgnoreCase);
        string[] unreal = [".pak", ".utoc", ".ucas"];
        // Any .pak, .utoc or .ucas anywhere under the folder that the manifest does not list is
        // deleted; other extensions, including .part files, are left alone.
        foreach (var p in Directory.EnumerateFiles(installDir, "*", SearchOption.AllDirectories))
        {
            var full = Path.GetFullPath(p);
            if (keep.Contains(full)) continue;
            if (!unreal.Contains(Path.GetExtension(full).ToLowerInvariant())) continue;
            try { File.Delete(full); } catch { }
        }
    }

    // ---------- progress / speed / ETA ----------
    void UpdateProgress()
    {
        // Speed is a smoothed average refreshed at most every 0.2 s; for example, with speed at 10
        // MB/s and a sample of 20 MB/s it becomes 12 MB/s.
        var now = DateTime.UtcNow;
        long d = Interlocked.Read(ref done);
        double secs = (now - lastTick).TotalSeconds;
        if (secs > 0.2)
        {
            double inst = (d - lastDone) / secs;
            speed = speed <= 0 ? inst : speed * 0.8 + inst * 0.2;   // smoothed
            lastDone = d; lastTick = now;
        }
        bar.Value = total > 0 ? (float)d / total : 0f;
        // The ETA is shown only once speed is above 1 byte/s, to avoid dividing by zero.
        var eta = speed > 1 ? TimeSpan.FromSeconds((total - d) / speed) : TimeSpan.Zero;
        detail.Text = $"{Gb(d)} / {Gb(total)} · {speed / 1048576.0:0.0} MB/s" + (speed > 1 ? " · " + Eta(eta) + " left" : "");
    }

    /// <summary>
    /// Sizes below 1 GiB print as whole MB; for example, 1610612736 bytes prints as "1.50 GB".
    /// </summary>
    static string Gb(long b) => b < 1024L * 1024 * 1024 ? $"{b / 1048576.0:0} MB" : $"{b / 1073741824.0:0.00} GB";
    /// <summary>
    /// For example, 5400 s prints "1 h 30 min" and 90 s prints "1 min".
    /// </summary>
    static string Eta(TimeSpan t) => t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} min" : t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes} min" : $"{t.Seconds} s";

    // ---------- play ----------
    void Launch()
    {
        // Uses the manifest's Launch path when one is loaded; in Offline mode manifest is null, so
        // AILab.exe is used.
        string exe = Path.Combine(installDir, manifest?.Launch ?? "AILab.exe");
        if (!File.Exists(exe)) { SetMode(Mode.Error, "The game is not installed yet", exe); return; }
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = installDir });
        Close();
    }

    // ---------- install state + Settings > Apps ----------
    static string? LoadInstallDir()
    {
        // Returns null when the file is missing, unreadable or lacks installDir.
        try { return JsonDocument.Parse(File.ReadAllText(ConfigPath)).RootElement.GetProperty("installDir").GetString(); }
        catch { return null; }
    }
    void SaveInstallDir()
    {
        // Test runs never persist their folder, so a --dir override cannot replace the saved one.
        if (TestMode) return;
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(new { installDir }));
    }

    /// <summary>
    /// Copies the launcher into the install folder, points both shortcuts and the Apps entry at
    /// that copy, and ignores every failure.
    /// </summary>
    void InstallShortcuts()
    {
        if (TestMode) return;
        try
        {
            // ship the launcher itself so users can update or remove the game later
            string self = Environment.ProcessPath!;
            string dst = Path.Combine(installDir, "launcher", "AIDigitalHumanLab-Launcher.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            // The copy is skipped when already running from that path, since copying a file onto
            // itself would fail.
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase))
                File.Copy(self, dst, true);

            string desk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk");
            string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk");
            MakeShortcut(desk, dst);
            MakeShortcut(menu, dst);

            // The user can remove the app from Settings > Apps
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
            key.SetValue("DisplayName", AppName);
            key.SetValue("Publisher", "Example Games LLC");
            key.SetValue("DisplayIcon", dst);
            key.SetValue("DisplayVersion", manifest?.Version ?? "");
            key.SetValue("InstallLocation", installDir);
            // Runs the copied launcher with --uninstall, which the Shown handler checks.
            key.SetValue("UninstallString", "\"" + dst + "\" --uninstall");
            // EstimatedSize is stored in kilobytes.
            key.SetValue("EstimatedSize", (int)((manifest?.TotalBytes ?? 0) / 1024), RegistryValueKind.DWord);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        catch { }
    }

    /// <summary>
    /// Creates the shortcut through late-bound COM and returns silently if the ProgID is not
    /// registered.
    /// </summary>
    static void MakeShortcut(string lnk, string target)
    {
        var t = Type.GetTypeFromProgID("WScript.Shell");
        if (t is null) return;
        dynamic shell = Activator.CreateInstance(t)!;
        dynamic s = shell.CreateShortcut(lnk);
        s.TargetPath = target; s.WorkingDirectory = Path.GetDirectoryName(target); s.IconLocation = target + ",0";
        s.Description = AppName; s.Save();
    }

    void Uninstall()
    {
        // The folder saved in config takes precedence over the one in the current state.
        string dir = LoadInstallDir() ?? installDir;
        if (MessageBox.Show(this, $"Remove {AppName} and all of its files from\n{dir}?", AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        { Close(); return; }
        try
        {
            foreach (var shortcutDir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                                Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
            { string lnk = Path.Combine(shortcutDir, AppName + ".lnk"); if (File.Exists(lnk)) File.Delete(lnk); }
            // The false argument means a missing key is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            // Our own settings go last
            if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
        }
        catch { }
        // The game folder includes this very exe: remove it from outside after we exit.
        var remove = new ProcessStartInfo("cmd.exe",
            "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"%LAB_UNINSTALL_DIR%\"")
        { CreateNoWindow = true, UseShellExecute = false };
        // The folder travels in an environment variable that cmd expands inside the quotes, so the
        // path is not spliced into the argument string; the 2-second wait lets this process exit
        // before its own exe in that folder is deleted.
        remove.Environment["LAB_UNINSTALL_DIR"] = dir;
        Process.Start(remove);
        Close();
    }
}
