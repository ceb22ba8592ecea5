// Each job of the launcher, run as a user would: a copy of the net48 launcher under Mono in the display that
// xvfb-run gives, against the stand-in server, clicked with xdotool and read through its window names.
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using UpdateServer;
using Xunit;

namespace LabLauncher.Tests;

/// <summary>
/// Each test gets its own temp folder, holding the fake home, the install folder, the launcher copy
/// and the game folders it serves; Dispose ends the launcher and deletes that folder. Wait and
/// Click find the launcher's controls by window name, so they only work after Launch.
/// </summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// Walks up from the test binaries to the folder holding LabLauncher.slnx; the launcher and
    /// stub builds are copied from under it.
    /// </summary>
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    // Holds the display for the whole run: an X server resets when its last client leaves, and a launcher that
    // connects meanwhile fails.
    static readonly Process Keeper = Process.Start(new ProcessStartInfo("xdotool", "sleep 3600")
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;

    /// <summary>
    /// Without this the xdotool sleep would outlive the test run by up to an hour.
    /// </summary>
    static JobTests() => AppDomain.CurrentDomain.ProcessExit += (_, _) => Keeper.Kill();

    /// <summary>
    /// Holds a non-ASCII dash, which Wait turns into a wildcard.
    /// </summary>
    const string Offline = "Couldn't reach the update server — you can still play the installed version";

    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts from an empty folder.
    /// </summary>
    readonly string temp = Directory.CreateTempSubdirectory("lab-").FullName;
    readonly StringBuilder output = new();
    /// <summary>
    /// At most one launcher runs at a time: Launch and End kill the previous one.
    /// </summary>
    Process? launcher;

    /// <summary>
    /// Passed as HOME, so the launcher's config under .local/share and the Desktop shortcut land
    /// inside temp, as the uninstall test relies on.
    /// </summary>
    string Home => Path.Combine(temp, "home");
    string Dir => Path.Combine(temp, "game");
    /// <summary>
    /// The launcher runs from this copy, so a self-update replaces the copy and never the build
    /// output.
    /// </summary>
    string Copy => Path.Combine(temp, "launcher");

    /// <summary>
    /// Reaching the filesystem root without a match passes null to Path.Combine, which throws.
    /// </summary>
    static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "LabLauncher.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir)!);

    [Fact]
    public void Install_fetches_every_file_checks_it_and_records_it()
    {
        var game = Game(("Content/Paks/data.pak", "pak bytes"), ("readme.txt", "hello"));
        using var server = new Server(game).Start();
        Launch(server);
        Click("Install");
        // Three files: the stub AILab.exe that Game always adds, plus the two given.
        Wait("3 file(s) updated · game 1");
        Wait("Ready to play");
        var state = File.ReadAllText(Path.Combine(Dir, "launcher", "state.json"));
        foreach (var path in new[] { "AILab.exe", "Content/Paks/data.pak", "readme.txt" })
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(game, path)), File.ReadAllBytes(Path.Combine(Dir, path)));
            Assert.Contains($"\"{path}\"", state);
        }
    }

    [Fact]
    public void Change_installs_into_a_folder_of_its_own_under_the_chosen_one()
    {
        using var server = new Server(Game()).Start();
        // The folder given with --dir exists but is empty, so the launcher offers to install.
        Directory.CreateDirectory(Dir);
        Launch(server);
        Wait("Ready to install");
        Click("Change");
        // OK accepts the dialog as it opens; the check below expects the game in a folder named
        // after the app inside Dir.
        Click("OK");
        Click("Install");
        Wait("Ready to play");
        Assert.True(File.Exists(Path.Combine(Dir, "AI Digital Human Lab", "AILab.exe")));
    }

    [Fact]
    public void Update_fetches_only_what_differs_and_removes_what_the_version_no_longer_lists()
    {
        var game = Game(("a.pak", "one"), ("b.txt", "gone in 2"));
        // The first server installs version 1 and is disposed. The second gets a fresh free port
        // and key, and Launch passes both.
        using (var first = new Server(game).Start()) { Launch(first, "--auto"); Wait("Ready to play"); }
        File.WriteAllText(Path.Combine(game, "a.pak"), "two");
        File.Delete(Path.Combine(game, "b.txt"));
        using var second = new Server(game, version: "2").Start();

        Launch(second, "--auto");
        // Only a.pak changed; AILab.exe is identical, so it is not counted.
        Wait("1 file(s) updated · game 2");
        Assert.Single(second.Requests, r => r.Contains("/blobs/"));
        Assert.Equal("two", File.ReadAllText(Path.Combine(Dir, "a.pak")));
        Assert.False(File.Exists(Path.Combine(Dir, "b.txt")));

        // With nothing changed, a further sync must fetch no blob at all.
        second.Requests.Clear();
        Launch(second, "--auto");
        Wait("Up to date · game 2");
        Assert.DoesNotContain(second.Requests, r => r.Contains("/blobs/"));
    }

    [Fact]
    public void Repair_fetches_again_a_file_changed_on_disk()
    {
        var game = Game(("a.pak", "right"));
        using var server = new Server(game).Start();
        Launch(server, "--auto");
        Wait("Ready to play");
        End();
        File.WriteAllText(Path.Combine(Dir, "a.pak"), "wrong");
        server.Requests.Clear();

        Launch(server, "--auto");
        // The hash of a.pak on disk no longer matches the manifest, so only it is fetched again.
        Wait("1 file(s) updated · game 1");
        Assert.Single(server.Requests, r => r.Contains("/blobs/"));
        Assert.Equal("right", File.ReadAllText(Path.Combine(Dir, "a.pak")));
    }

    [Fact]
    public void Resume_continues_a_part_file_with_a_range_request()
    {
        // The numbers 0 to 4999, each followed by a comma, make 23890 characters (20 + 270 + 3600
        // + 20000).
        var text = string.Concat(Enumerable.Range(0, 5000).Select(i => i + ","));
        var game = Game(("big.bin", text));
        Directory.CreateDirectory(Dir);
        // The part file holds the first 11945 bytes, so the launcher must ask for bytes=11945- and
        // the server answers 206.
        File.WriteAllText(Path.Combine(Dir, "big.bin.part"), text[..(text.Length / 2)]);
        using var server = new Server(game).Start();

        Launch(server, "--auto");
        Wait("Ready to play");
        // The server logs its request line as "GET /blobs/<sha256> Range: bytes=11945- 206".
        Assert.Contains(server.Requests, r => r.EndsWith($"Range: bytes={text.Length / 2}- 206"));
        Assert.Equal(text, File.ReadAllText(Path.Combine(Dir, "big.bin")));
    }

    [Fact]
    public void Clean_removes_stray_archives_and_leaves_other_files()
    {
        using var server = new Server(Game()).Start();
        Directory.CreateDirectory(Path.Combine(Dir, "Content"));
        // Neither file is listed in the manifest: only the archive is expected to go.
        File.WriteAllText(Path.Combine(Dir, "Content", "stray.pak"), "old");
        File.WriteAllText(Path.Combine(Dir, "Content", "notes.txt"), "mine");

        Launch(server, "--auto");
        Wait("Ready to play");
        Assert.False(File.Exists(Path.Combine(Dir, "Content", "stray.pak")));
        Assert.True(File.Exists(Path.Combine(Dir, "Content", "notes.txt")));
    }

    [Fact]
    public void Play_starts_the_game_in_its_folder_and_closes()
    {
        using var server = new Server(Game()).Start();
        Launch(server, "--auto");
        Click("Play");
        // Play ends the launcher, so its exit is awaited first.
        Assert.True(launcher!.WaitForExit(60_000));
        // The stub game writes launched.txt into its working folder, so the file showing up in Dir
        // proves the game was started there.
        Until(() => File.Exists(Path.Combine(Dir, "launched.txt")), "the game to start");
    }

    [Fact]
    public void Offline_the_installed_game_still_plays()
    {
        var game = Game();
        // Never started, so nothing listens on its port; only its address and key reach the
        // launcher.
        using var down = new Server(game);
        Directory.CreateDirectory(Dir);
        // Just the game's exe is put in place, with no recorded state.
        File.Copy(Path.Combine(game, "AILab.exe"), Path.Combine(Dir, "AILab.exe"));
        Launch(down, "--auto");
        Wait(Offline);
        Click("Play");
        Until(() => File.Exists(Path.Combine(Dir, "launched.txt")), "the game to start");
    }

    [Fact]
    public void Errors_a_bad_signature_fetches_nothing_and_Retry_syncs_again()
    {
        using var server = new Server(Game()).Start();
        // Without --pubkey the launcher checks the manifest against its own key, while this server
        // signs with a fresh one, so verification fails before any blob is asked for.
        Launch(null, "--base=" + server.BaseUrl, "--auto");   // the built-in key, which this server's signature can't pass
        Wait("Couldn't download the game manifest");
        Wait("signature is not valid");
        Assert.DoesNotContain(server.Requests, r => r.Contains("/blobs/"));

        // The port is chosen at construction and only listened on after the first failure, so
        // Retry meets a live server at the same address.
        using var later = new Server(Game());
        Launch(later, "--auto");
        Wait("Couldn't download the game manifest");
        later.Start();
        Click("Retry");
        Wait("Ready to play");
    }

    [Fact]
    public void Self_update_replaces_the_launcher_only_with_a_higher_version()
    {
        var game = Game();
        // The served launcher is the stub game's exe, so once the launcher has replaced itself and
        // restarted, launched.txt appears in Copy with the arguments the new exe was given.
        var newExe = Path.Combine(game, "AILab.exe");
        using (var older = new Server(game, launcher: newExe, launcherVersion: "0.0.1").Start())
        {
            Launch(older, "--auto");
            Wait("Ready to play");
            // Version 0.0.1 is not higher than the running launcher, so its exe is not even
            // downloaded.
            Assert.DoesNotContain(older.Requests, r => r.Contains("/launcher/"));
        }
        using var newer = new Server(game, launcher: newExe, launcherVersion: "9.0").Start();
        var args = Launch(newer, "--auto");
        Until(() => File.Exists(Path.Combine(Copy, "launched.txt")), "the new launcher to start");
        var exe = Path.Combine(Copy, "AIDigitalHumanLab-Launcher.exe");
        Assert.Equal(File.ReadAllBytes(newExe), File.ReadAllBytes(exe));
        Assert.True(File.Exists(exe + ".old"));
        // The restarted launcher got the same arguments as the one it replaced, joined by spaces
        // as Launch joins them.
        Assert.Equal(args, File.ReadAllText(Path.Combine(Copy, "launched.txt")));
    }

    [Fact]
    public void Open_folder_shows_the_install_folder()
    {
        Directory.CreateDirectory(Dir);
        Launch(null);
        Wait("Ready to install");
        Click("Open folder");
        // PATH puts the stubs folder first, and the launcher's output must come to show
        // "explorer.exe: " followed by the install folder.
        Until(() => { lock (output) return output.ToString().Contains("explorer.exe: " + Dir); }, "explorer.exe");
    }

    [Fact]
    public void Uninstall_removes_everything_on_Yes_and_nothing_on_No()
    {
        var config = Path.Combine(Home, ".local", "share", "AIDigitalHumanLab-Launcher");
        var shortcut = Path.Combine(Home, "Desktop", "AI Digital Human Lab.lnk");
        Directory.CreateDirectory(config);
        Directory.CreateDirectory(Path.GetDirectoryName(shortcut)!);
        Directory.CreateDirectory(Dir);
        // Points the launcher's config at Dir, so uninstall removes that folder.
        File.WriteAllText(Path.Combine(config, "config.json"), System.Text.Json.JsonSerializer.Serialize(new { installDir = Dir }));
        File.WriteAllText(shortcut, "");
        File.WriteAllText(Path.Combine(Dir, "AILab.exe"), "");

        Launch(null, "--uninstall");
        Click("No");
        // On No the launcher exits and leaves the shortcut, the config and the game folder as they
        // were.
        Assert.True(launcher!.WaitForExit(60_000));
        Assert.True(File.Exists(shortcut) && Directory.Exists(config) && Directory.Exists(Dir));

        Launch(null, "--uninstall");
        Click("Yes");
        // Removal is awaited by polling; the shortcut and config must be gone by the time the game
        // folder is.
        Until(() => !Directory.Exists(Dir), "the game folder to go");
        Assert.False(File.Exists(shortcut) || Directory.Exists(config));
    }

    [Fact]
    public void Older_publish_installs_through_manifest_json_and_the_loose_tree()
    {
        var game = Game(("Content/data.pak", "loose"));
        using var server = new Server(game, schema: 1).Start();
        Launch(server, "--auto");
        Wait("Ready to play");
        // Schema 1 fetches the signature as a file of its own and each game file by its path, not
        // by its hash under blobs/.
        Assert.Contains("GET /manifest.json.sig 200", server.Requests);
        Assert.Contains("GET /Content/data.pak 200", server.Requests);
        Assert.Equal("loose", File.ReadAllText(Path.Combine(Dir, "Content", "data.pak")));
    }

    public void Dispose()
    {
        End();
        // A deletion that fails with IOException leaves the temp folder behind rather than failing
        // the test.
        try { Directory.Delete(temp, true); } catch (IOException) { }
    }

    void End()
    {
        // Kills the launcher and its child processes and waits, so the next Launch or the folder
        // delete does not race a launcher still running.
        try { launcher?.Kill(true); launcher?.WaitForExit(); } catch (InvalidOperationException) { }
    }

    /// <summary>A game folder to serve: the stand-in game and the given files.</summary>
    string Game(params (string Path, string Text)[] files)
    {
        // A random name, so each call gives a folder of its own, as the tests that serve two
        // versions need.
        var game = Directory.CreateDirectory(Path.Combine(temp, Path.GetRandomFileName())).FullName;
        // Needs the stub game already built for net48 in Debug.
        File.Copy(Path.Combine(Root, "stubs", "AILab", "bin", "Debug", "net48", "AILab.exe"), Path.Combine(game, "AILab.exe"));
        foreach (var (path, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, path))!);
            File.WriteAllText(Path.Combine(game, path), text);
        }
        return game;
    }

    /// <summary>Ends the launcher started before, then starts the copy of the launcher with --dir and the server's arguments.</summary>
    string Launch(Server? server, params string[] args)
    {
        End();
        // The copy is made once per test and then reused, so a self-updated exe is the one later
        // Launch calls run.
        if (!Directory.Exists(Copy))
        {
            Directory.CreateDirectory(Copy);
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "src", "bin", "Debug", "net48")))
                File.Copy(file, Path.Combine(Copy, Path.GetFileName(file)));
        }
        // Server address and key first, then --dir, then the test's own arguments; Launch(null,
        // "--uninstall") gives "--dir=<temp>/game --uninstall".
        string[] all = [.. server is null ? [] : new[] { "--base=" + server.BaseUrl, "--pubkey=" + server.PubKeyHex }, "--dir=" + Dir, .. args];
        var start = new ProcessStartInfo("mono") { WorkingDirectory = temp, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(Copy, "AIDigitalHumanLab-Launcher.exe"));
        foreach (var a in all) start.ArgumentList.Add(a);
        start.Environment["HOME"] = Home;
        // Programs the launcher starts are looked up in the stubs folder first.
        start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        launcher = Process.Start(start)!;
        // The handlers run on other threads and append under the lock that Until's message and the
        // folder test also take.
        launcher.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        launcher.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        launcher.BeginOutputReadLine();
        launcher.BeginErrorReadLine();
        return string.Join(" ", all);
    }

    void Until(Func<bool> done, string what)
    {
        // Checks every 300 ms for up to 60 seconds, and on timeout reports everything the launcher
        // has printed.
        for (var end = DateTime.UtcNow.AddSeconds(60); !done(); Thread.Sleep(300))
            if (DateTime.UtcNow > end) throw new TimeoutException("waited in vain for " + what + "; the launcher printed:\n" + output);
    }

    static string Xdotool(params string[] args)
    {
        using var xdotool = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true })!;
        var text = xdotool.StandardOutput.ReadToEnd();
        xdotool.WaitForExit();
        // Blocks until xdotool exits and gives its trimmed standard output.
        return text.Trim();
    }

    /// <summary>Waits for a window (a control) named exactly so, and gives its id.</summary>
    string Wait(string name)
    {
        string id = "";
        // xdotool searches WM_NAME, where Mono leaves each byte of a character beyond ASCII as one Latin-1 character.
        var pattern = "^" + Regex.Replace(name, @"[\\^$.|?*+()\[\]{}]|[^\x00-\x7F]", m => m.Value[0] > 127 ? ".*" : "\\" + m.Value) + "$";
        // An empty search output means no match yet; with several matches the last id listed is
        // used.
        Until(() => (id = Xdotool("search", "--name", pattern).Split('\n')[^1]) != "", "a window named " + name);
        return id;
    }

    /// <summary>
    /// Waits for the control, moves the pointer 5 pixels in from its corner and clicks the left
    /// button.
    /// </summary>
    void Click(string name) => Xdotool("mousemove", "--window", Wait(name), "5", "5", "click", "1");
}
