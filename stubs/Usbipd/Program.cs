// Stand-in for usbipd-win (`usbipd`), the program that shares this PC's USB devices over USB/IP.
// Its devices live in a JSON file (env USBIPD_STANDIN_STATE) instead of the PC's USB bus:
//   usbipd list                       the table UsbIpdDeviceListParser reads
//   usbipd state                      {"Devices":[...]} as usbipd-win prints it
//   usbipd bind --busid X [--force]   / usbipd unbind --busid X
//   usbipd server [--port 3240]       USB/IP server on 127.0.0.1 for bound devices: answers OP_REQ_IMPORT and
//                                     the device's URBs (descriptors, SET_CONFIGURATION, bulk OUT/IN echo).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

var statePath = Environment.GetEnvironmentVariable("USBIPD_STANDIN_STATE")
    ?? Path.Combine(Path.GetTempPath(), "valrivo-usbipd-standin.json");
string? Option(params string[] names) =>
    args.Select((arg, i) => names.Contains(arg) && i + 1 < args.Length ? args[i + 1] : null).FirstOrDefault(v => v is not null);
State Load(Action<State>? change = null) => StateFile.Update(statePath, State.Create, change);

switch (args.FirstOrDefault())
{
    case "list":
        var devices = Load().Devices;
        Console.WriteLine("Connected:");
        Console.WriteLine($"{"BUSID",-5}  {"VID:PID",-9}  {"DEVICE",-60}  STATE");
        foreach (var device in devices.Where(d => d.BusId is not null))
        {
            Console.WriteLine($"{device.BusId,-5}  {device.VidPid,-9}  {device.Description,-60}  {device.StateText}");
        }
        Console.WriteLine();
        Console.WriteLine("Persisted:");
        Console.WriteLine($"{"GUID",-36}  DEVICE");
        foreach (var device in devices.Where(d => d.BusId is null && d.PersistedGuid is not null))
        {
            Console.WriteLine($"{device.PersistedGuid,-36}  {device.Description}");
        }
        return 0;
    case "state":
        Console.WriteLine(JsonSerializer.Serialize(new
        {
            Devices = Load().Devices.Select(d => new
            {
                d.BusId, d.ClientIPAddress, d.Description, d.InstanceId, d.IsForced, d.PersistedGuid, d.StubInstanceId,
            }),
        }, new JsonSerializerOptions { WriteIndented = true }));
        return 0;
    case "bind" or "unbind":
        var busId = Option("--busid", "-b");
        var found = false;
        Load(state =>
        {
            var device = state.Devices.FirstOrDefault(d => d.BusId == busId);
            if (device is null) return;
            found = true;
            if (args[0] == "bind")
            {
                device.PersistedGuid ??= Guid.NewGuid();
                device.IsForced |= args.Contains("--force") || args.Contains("-f");
            }
            else
            {
                (device.PersistedGuid, device.IsForced) = (null, false);
            }
        });
        if (found) return 0;
        Console.Error.WriteLine($"usbipd: error: There is no device with busid '{busId}'.");
        return 1;
    case "server":
        var port = int.Parse(Option("--port", "-p") ?? "3240");
        Load(state => state.Devices.ForEach(d => d.ClientIPAddress = null));
        // Only loopback clients can connect in this stub, unlike usbipd-win, which listens on all
        // local addresses so that WSL and other machines can attach.
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"usbipd stand-in: USB/IP server listening on 127.0.0.1:{port}");
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => ServeAsync(client));
        }
    default:
        Console.Error.WriteLine("usbipd: error: usage: usbipd list | state | bind --busid X [--force] | unbind --busid X | server [--port 3240]");
        return 2;
}

async Task ServeAsync(TcpClient client)
{
    using var _ = client;
    var stream = client.GetStream();
    var request = new byte[40];
    try
    {
        await stream.ReadExactlyAsync(request);
    }
    catch (EndOfStreamException)
    {
        return;
    }
    // Any operation other than OP_REQ_IMPORT gets the connection closed with no reply. usbipd-win
    // also answers OP_REQ_DEVLIST with its shared devices.
    if (BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(2)) != 0x8003) return;

    var busId = Encoding.ASCII.GetString(request, 8, 32).TrimEnd('\0');
    var address = ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString();
    Device? device = null;
    Load(state =>
    {
        device = state.Devices.FirstOrDefault(d => d.BusId == busId && d.PersistedGuid is not null);
        if (device is not null) device.ClientIPAddress = address;
    });
    var reply = new byte[device is null ? 8 : 8 + 312];
    BinaryPrimitives.WriteUInt16BigEndian(reply, 0x0111);
    BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2), 0x0003);
    BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(4), device is null ? 1u : 0u);
    if (device is not null) device.WriteRecord(reply.AsSpan(8));
    await stream.WriteAsync(reply);
    if (device is null) return;

    try
    {
        await device.ServeUrbsAsync(stream);
    }
    catch (Exception exception) when (exception is IOException or EndOfStreamException or SocketException)
    {
    }
    finally
    {
        Load(state => state.Devices.Where(d => d.BusId == busId).ToList().ForEach(d => d.ClientIPAddress = null));
    }
}

sealed class State
{
    public List<Device> Devices { get; set; } = [];

    /// <summary>Two plain stand-in devices: a certificate token and a flash drive.</summary>
    public static State Create() => new()
    {
        Devices =
        [
            new() { BusId = "1-1", InstanceId = @"USB\VID_096E&PID_0703\TK2026A001", Description = "USB Certificate Token", Manufacturer = "Token Vendor", InterfaceClass = 0x0B },
            new() { BusId = "1-2", InstanceId = @"USB\VID_0781&PID_5581\4C530001230456789012", Description = "USB Flash Drive", Manufacturer = "Flash Vendor", InterfaceClass = 0x08 },
        ],
    };
}

sealed partial class Device
{
    public string? BusId { get; set; }
    public string? ClientIPAddress { get; set; }
    public string Description { get; set; } = "";
    public string InstanceId { get; set; } = "";
    public bool IsForced { get; set; }
    public Guid? PersistedGuid { get; set; }
    public string? StubInstanceId { get; set; }
    public string Manufacturer { get; set; } = "";
    public byte InterfaceClass { get; set; } = 0xFF;

    ushort Vid => Hex("vid");
    ushort Pid => Hex("pid");
    string Serial => InstanceId.Split('\\')[^1];
    [JsonIgnore] public string VidPid => $"{Vid:x4}:{Pid:x4}";
    [JsonIgnore] public string StateText => ClientIPAddress is not null ? "Attached" : PersistedGuid is null ? "Not shared" : IsForced ? "Shared (forced)" : "Shared";
    ushort Hex(string group) => Convert.ToUInt16(IdRegex().Match(InstanceId).Groups[group].Value, 16);

    /// <summary>The 312-byte device record of OP_REP_IMPORT.</summary>
    public void WriteRecord(Span<byte> record)
    {
        Encoding.ASCII.GetBytes(InstanceId.Length > 255 ? InstanceId[..255] : InstanceId, record);
        Encoding.ASCII.GetBytes(BusId!, record[256..]);
        var bus = BusId!.Split('-');
        BinaryPrimitives.WriteUInt32BigEndian(record[288..], uint.Parse(bus[0]));
        BinaryPrimitives.WriteUInt32BigEndian(record[292..], uint.Parse(bus[^1].Split('.')[0]));
        // The speed, bcdDevice and class bytes of this record are fixed values in the stub.
        // usbipd-win fills them from the attached device.
        BinaryPrimitives.WriteUInt32BigEndian(record[296..], 3); // high speed
        BinaryPrimitives.WriteUInt16BigEndian(record[300..], Vid);
        BinaryPrimitives.WriteUInt16BigEndian(record[302..], Pid);
        BinaryPrimitives.WriteUInt16BigEndian(record[304..], 0x0100);
        record[309] = 1; // configuration value
        record[310] = 1; // configurations
        record[311] = 1; // interfaces
    }

    /// <summary>Answers CMD_SUBMIT and CMD_UNLINK until the client goes away.</summary>
    public async Task ServeUrbsAsync(NetworkStream stream)
    {
        var header = new byte[48];
        byte[] lastOut = [];
        while (true)
        {
            await stream.ReadExactlyAsync(header);
            var command = BinaryPrimitives.ReadUInt32BigEndian(header);
            var reply = new byte[48];
            BinaryPrimitives.WriteUInt32BigEndian(reply, command + 2); // RET_SUBMIT = 3, RET_UNLINK = 4
            header.AsSpan(4, 4).CopyTo(reply.AsSpan(4)); // seqnum
            if (command == 2)
            {
                await stream.WriteAsync(reply); // the URB already completed: status 0
                continue;
            }
            if (command != 1) return;

            var inbound = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(12)) == 1;
            var endpoint = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(16));
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(24));
            var packets = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(32));
            var data = new byte[inbound ? 0 : length];
            await stream.ReadExactlyAsync(data);
            if (packets is not 0 and not 0xFFFFFFFF) await stream.ReadExactlyAsync(new byte[16 * packets]);

            var (status, answer) = endpoint == 0 ? Control(header.AsSpan(40, 8)) : (0, inbound ? lastOut : []);
            if (endpoint != 0 && !inbound) lastOut = data;
            if (inbound && answer.Length > length) answer = answer[..length];
            BinaryPrimitives.WriteInt32BigEndian(reply.AsSpan(20), status);
            BinaryPrimitives.WriteInt32BigEndian(reply.AsSpan(24), inbound ? answer.Length : status == 0 ? data.Length : 0);
            await stream.WriteAsync(inbound ? reply.Concat(answer).ToArray() : reply);
        }
    }

    (int Status, byte[] Data) Control(ReadOnlySpan<byte> setup)
    {
        var (requestType, request, value) = (setup[0], setup[1], BinaryPrimitives.ReadUInt16LittleEndian(setup[2..]));
        // Only SET_CONFIGURATION and the GET_DESCRIPTOR cases below succeed in this stub, and
        // every other control request, standard or class-specific, stalls. Through usbipd-win, the
        // physical device answers such requests itself.
        if (request == 9 && requestType == 0) return (0, []); // SET_CONFIGURATION
        var descriptor = request == 6 && requestType == 0x80 ? (value >> 8, value & 0xFF) switch
        {
            (1, _) => DeviceDescriptor(),
            (2, _) => ConfigurationDescriptor(),
            (3, 0) => [4, 3, 0x09, 0x04],
            (3, 1) => Text(Manufacturer),
            (3, 2) => Text(Description),
            (3, 3) => Text(Serial),
            _ => null,
        } : null;
        return descriptor is null ? (-32, []) : (0, descriptor); // -EPIPE: stall
    }

    byte[] DeviceDescriptor() =>
        [18, 1, 0x00, 0x02, 0, 0, 0, 64, (byte)Vid, (byte)(Vid >> 8), (byte)Pid, (byte)(Pid >> 8), 0x00, 0x01, 1, 2, 3, 1];

    byte[] ConfigurationDescriptor() =>
    [
        9, 2, 32, 0, 1, 1, 0, 0x80, 50,
        9, 4, 0, 0, 2, InterfaceClass, 0, 0, 0,
        7, 5, 0x81, 2, 0x00, 0x02, 0,
        7, 5, 0x02, 2, 0x00, 0x02, 0,
    ];

    static byte[] Text(string text) => [(byte)(2 + 2 * text.Length), 3, .. Encoding.Unicode.GetBytes(text)];

    [GeneratedRegex(@"VID_(?<vid>[0-9A-Fa-f]{4})&PID_(?<pid>[0-9A-Fa-f]{4})")]
    private static partial Regex IdRegex();
}
