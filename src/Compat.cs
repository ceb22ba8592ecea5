#if NETFRAMEWORK
using System.Diagnostics;
using System.Reflection;

namespace LabLauncher;

// net48 has no SocketsHttpHandler, and its handler has no ConnectTimeout nor PooledConnectionLifetime.
public sealed class SocketsHttpHandler : HttpClientHandler
{
    public TimeSpan ConnectTimeout { get; set; }
    public TimeSpan PooledConnectionLifetime { get; set; }
}

/// <summary>
/// What MainForm calls that net48 and Polyfill lack.
/// </summary>
public static class Compat
{
    // net48's folder dialog has no title of its own: the description is all it shows.
    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle { get => true; set { } }
    }

    // Polyfill's names the main module, which under Mono is the runtime; self-update must move the launcher's exe.
    extension(Environment)
    {
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    // net48 has no Process.Start with an argument list.
    extension(Process)
    {
        public static Process? Start(string fileName, IEnumerable<string> arguments)
        {
            var start = new ProcessStartInfo(fileName) { UseShellExecute = false };
            foreach (var a in arguments) start.ArgumentList.Add(a);
            return Process.Start(start);
        }
    }
}
#endif
