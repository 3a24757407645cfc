// Shared by the stand-ins for usbipd-win and usbip-win2: the JSON file that stands in for what the real
// programs keep in the driver and the registry. Several of their processes change it in turn, under a file lock.
using System.Text.Json;

static class StateFile
{
    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>Reads the file (creating it when missing), applies <paramref name="change"/> and saves it.</summary>
    public static T Update<T>(string path, Func<T> create, Action<T>? change = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                var fresh = file.Length == 0;
                var state = fresh ? create() : JsonSerializer.Deserialize<T>(file)!;
                if (fresh || change is not null)
                {
                    change?.Invoke(state);
                    file.SetLength(0);
                    JsonSerializer.Serialize(file, state, Indented);
                }
                return state;
            }
            catch (IOException) when (attempt < 200)
            {
                Thread.Sleep(25);
            }
        }
    }
}
