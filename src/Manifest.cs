namespace LabLauncher;

/// <summary>
/// Describes the files to install; TotalBytes and FileCount are stored beside Files, not computed
/// from it.
/// </summary>
public sealed class Manifest
{
    public int Schema { get; set; } = 1;
    public string App { get; set; } = "";
    public string Version { get; set; } = "";
    public string Launch { get; set; } = "AILab.exe";
    public long TotalBytes { get; set; }
    public int FileCount { get; set; }
    public List<ManifestFile> Files { get; set; } = new();
}

/// <summary>
/// One file of the manifest: Path is relative to the install folder, with forward slashes.
/// </summary>
public sealed class ManifestFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// Read from launcher.signed: the newest launcher; Url is absolute or relative to the base.
/// </summary>
public sealed class LauncherInfo
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}
