namespace ValriVo.Contracts;

/// <summary>
/// What the desktop client needs to fetch a release binary: where to get
/// it and how to verify the bytes on disk.
/// </summary>
public sealed record AppUpdateDto(
    bool Available,
    string LatestVersion,
    string Notes,
    string DownloadPath,
    long Size,
    string Sha256);

/// <summary>One release artifact's target platform.</summary>
public sealed record ReleasePlatform(string Id, string Label, string Extension);

/// <summary>
/// The platforms a release may carry, and how each artifact is named.
/// </summary>
public static class ReleasePlatforms
{
    /// <summary>
    /// Ids must stay unique because Find returns the first match. Platforms sharing an extension
    /// rely on the id alone to keep their file names distinct.
    /// </summary>
    public static readonly IReadOnlyList<ReleasePlatform> All =
    [
        new("windows-x64", "Windows（64 位）", ".exe"),
        new("windows-arm64", "Windows（ARM）", ".exe"),
        new("macos-arm64", "macOS（苹果芯片）", ".dmg"),
        new("macos-x64", "macOS（Intel 芯片）", ".dmg"),
        new("linux-x64-deb", "Linux x64（deb 包）", ".deb"),
        new("linux-x64-rpm", "Linux x64（rpm 包）", ".rpm"),
        new("linux-arm64-deb", "Linux ARM（deb 包）", ".deb"),
        new("linux-arm64-rpm", "Linux ARM（rpm 包）", ".rpm"),
    ];

    /// <summary>
    /// Matches the trimmed id exactly and case-sensitively, and returns null for an unknown or null
    /// id rather than throwing.
    /// </summary>
    public static ReleasePlatform? Find(string id) =>
        All.FirstOrDefault(item => string.Equals(item.Id, id?.Trim(), StringComparison.Ordinal));

    /// <summary>
    /// The version is inserted as given. For example, "1.2.0" on macos-arm64 yields a name ending
    /// "-1.2.0-macos-arm64.dmg".
    /// </summary>
    public static string FileName(ReleasePlatform platform, string version) =>
        $"SolveriaCA-{version}-{platform.Id}{platform.Extension}";
}

/// <summary>
/// Metadata for a client release upload.
/// </summary>
public sealed record ReleaseUploadRequest(
    string Version,
    string Platform,
    long Size,
    string Sha256,
    string Notes);

public sealed record ReleaseUploadStarted(Guid UploadId, int ChunkBytes);

/// <summary>Connection parameters for the control link.</summary>
public sealed record LinkConfig(string ControlUrl, string AuthKey);

/// <summary>
/// A relayed connect: the bridge URL and the token that grants access to it.
/// </summary>
public sealed record RelayTicket(string Url, string Token);

/// <summary>
/// Parameters for a direct-mode connection: the STUN server and the session key.
/// </summary>
public sealed record DirectTicket(string StunHost, int StunPort, string KeyBase64);
