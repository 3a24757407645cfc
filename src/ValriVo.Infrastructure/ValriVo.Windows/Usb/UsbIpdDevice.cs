/*
 * Turns the text of a USB device listing into immutable device records, keeping only rows that
 * match a generated regex. Parse splits the text into lines, skips rows that don't match or are
 * malformed, and uppercases the hex IDs; the record's flags then classify the raw State text.
 */
using System.Text.RegularExpressions;

namespace ValriVo.Windows.Usb;

public sealed record UsbIpdDevice(
    string BusId,
    string Vid,
    string Pid,
    string Description,
    string State)
{
    public bool IsNotShared =>
        string.Equals(State, "Not shared", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "Shared (forced)" counts as shared and as force-bound, while "Not shared" is not shared,
    /// since it does not start with "Shared".
    /// </summary>
    public bool IsShared =>
        State.StartsWith("Shared", StringComparison.OrdinalIgnoreCase);

    public bool IsForceBound =>
        State.Contains("forced", StringComparison.OrdinalIgnoreCase);

    public bool IsAttached =>
        State.Contains("Attached", StringComparison.OrdinalIgnoreCase);
}

public static partial class UsbIpdDeviceListParser
{
    public static IReadOnlyList<UsbIpdDevice> Parse(string output)
    {
        // Blank output gives an empty list instead of an error.
        if (string.IsNullOrWhiteSpace(output))
        {
            return Array.Empty<UsbIpdDevice>();
        }

        var devices = new List<UsbIpdDevice>();

        // Splitting on both characters and dropping empty entries keeps CRLF endings from making
        // blank rows.
        foreach (var rawLine in output.Split(
            ['\r', '\n'],
            StringSplitOptions.RemoveEmptyEntries))
        {
            var line = rawLine.TrimEnd();
            var match = DeviceLineRegex().Match(line);
            if (!match.Success)
            {
                continue;
            }

            var hardware = match.Groups["hardware"].Value.Split(
                ':',
                StringSplitOptions.RemoveEmptyEntries);
            if (hardware.Length != 2)
            {
                continue;
            }

            var busId = match.Groups["busid"].Value;
            if (string.IsNullOrWhiteSpace(busId))
            {
                continue;
            }

            devices.Add(new UsbIpdDevice(
                busId,
                hardware[0].ToUpperInvariant(),
                hardware[1].ToUpperInvariant(),
                match.Groups["description"].Value.Trim(),
                match.Groups["state"].Value.Trim()));
        }

        return devices;
    }

    /// <summary>
    /// The lazy description must end at two or more spaces, so single spaces stay inside it; header
    /// rows and unlisted states don't match. Example: "1-4  abcd:1234  Input Device  Not shared"
    /// gives bus 1-4, VID ABCD, PID 1234.
    /// </summary>
    [GeneratedRegex("^\\s*(?<busid>[0-9A-Za-z][0-9A-Za-z._:-]{0,30})\\s+(?<hardware>[0-9A-Fa-f]{4}:[0-9A-Fa-f]{4})\\s+(?<description>.+?)\\s{2,}(?<state>Not shared|Shared(?:\\s+\\([^\\r\\n]*\\))?|Attached(?:\\s+.*)?|Incompatible hub|Allowed)\\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex DeviceLineRegex();
}
