/*
 * Keeps a random machine code and an optional saved login in device.json under the given
 * directory. State is loaded on first use and then cached, with every read and write of the cache
 * done under one lock. SaveLogin replaces only the login and rewrites the file. A missing,
 * unreadable or malformed file, or one with an empty code, gets a new code that is written back at
 * once.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ValriVo.Web.Remote;

public sealed record SavedLogin(string Token, Guid UserId, Guid DeviceId, string? DisplayName, Uri ServerBaseUrl);

/// <summary>Device identity + saved login; the machine code survives restart.</summary>
public sealed record DeviceState(string MachineCode, SavedLogin? Login);

public sealed class DeviceStateStore
{
    private const string FileName = "device.json";
    private readonly string _directory;
    private readonly object _gate = new();
    private DeviceState? _state;

    public DeviceStateStore(string directory)
    {
        _directory = directory;
    }

    public DeviceState Current
    {
        get
        {
            lock (_gate)
            {
                // Only the first read touches disk; later reads return the cached record.
                return _state ??= Load();
            }
        }
    }

    public void SaveLogin(SavedLogin? login)
    {
        lock (_gate)
        {
            // Loading here when nothing is cached keeps the stored machine code instead of
            // replacing it.
            _state = (_state ?? Load()) with { Login = login };
            Write(_state);
        }
    }

    private DeviceState Load()
    {
        var path = Path.Combine(_directory, FileName);
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<DeviceState>(File.ReadAllText(path))
                    is { MachineCode.Length: > 0 } existing)
            {
                return existing;
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Regenerated and rewritten below.
        }

        // 16 random bytes give a 32-character uppercase hex code.
        var fresh = new DeviceState(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), null);
        Write(fresh);
        return fresh;
    }

    private void Write(DeviceState state)
    {
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, FileName);
        // Serializing into a side file and then moving it over device.json keeps a half-written
        // file from replacing the saved one.
        var temp = path + ".tmp";
        var options = new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            Share = FileShare.None,
        };
        if (!OperatingSystem.IsWindows())
        {
            // The file holds the login token, so on Unix it is created readable and writable by
            // its owner only.
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        using (var stream = new FileStream(temp, options))
        {
            JsonSerializer.Serialize(stream, state);
        }

        File.Move(temp, path, overwrite: true);
    }
}
