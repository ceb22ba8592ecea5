namespace LabLauncher;

/// <summary>
/// Remembered per local file so a matching Size and Mtime can reuse Sha256 without rehashing.
/// </summary>
public sealed class CacheEntry
{
    public long Size { get; set; }
    public long Mtime { get; set; }
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// The start: one window, MainForm, which reads the command line itself.
/// </summary>
public static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
