// Stand-in for the usbip-win2 client (`usbip`) and its virtual USB host controller.
// What the driver would hold is kept in a JSON file (env USBIP_STANDIN_STATE):
//   usbip [--tcp-port P] attach -r HOST [-p P] -b BUSID   imports the device over USB/IP, reads its device
//                                       descriptor as the virtual controller would, and keeps the connection
//                                       open in a background holder process (this program, hidden verb "hold")
//   usbip port                          lists the attachments in usbip-win2's format
//   usbip detach -p N                   ends the holder of port N and removes the entry
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

var statePath = Environment.GetEnvironmentVariable("USBIP_STANDIN_STATE")
    ?? Path.Combine(Path.GetTempPath(), "valrivo-usbip-standin.json");
string? Option(params string[] names) =>
    args.Select((arg, i) => names.Contains(arg) && i + 1 < args.Length ? args[i + 1] : null).FirstOrDefault(v => v is not null);
List<Attachment> Load(Action<List<Attachment>>? change = null) => StateFile.Update(statePath, () => new List<Attachment>(), change);
var verb = args.FirstOrDefault(arg => arg is "attach" or "port" or "detach" or "hold");

switch (verb)
{
    case "attach":
        var (host, busId) = (Option("-r", "--remote"), Option("-b", "--bus-id", "--busid"));
        var tcpPort = Option("-p", "-t", "--tcp-port") ?? "3240";
        if (host is null || busId is null)
        {
            Console.Error.WriteLine("error: attach needs -r HOST and -b BUSID");
            return 2;
        }
        var self = Environment.ProcessPath!;
        var start = new ProcessStartInfo(self)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        if (Path.GetFileNameWithoutExtension(self) == "dotnet") start.ArgumentList.Add(typeof(Attachment).Assembly.Location);
        foreach (var argument in new[] { "hold", host, tcpPort, busId }) start.ArgumentList.Add(argument);
        using (var holder = Process.Start(start)!)
        {
            var line = await holder.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30));
            if (line?.StartsWith("ok ") == true)
            {
                Console.WriteLine($"successfully attached to port {line[3..]}");
                return 0;
            }
            if (!holder.HasExited) holder.Kill();
            Console.Error.WriteLine($"error: {line?.Replace("error ", "") ?? await holder.StandardError.ReadToEndAsync()}");
            return 1;
        }
    case "hold":
        return await HoldAsync(args[1], int.Parse(args[2]), args[3]);
    case "port":
        var alive = Load(list => list.RemoveAll(item => !IsRunning(item.HolderPid)));
        if (alive.Count > 0) Console.WriteLine("Imported USB devices\n====================");
        foreach (var item in alive.OrderBy(item => item.Port))
        {
            Console.WriteLine($"Port {item.Port:00}: device in use at {Speed(item.Speed)}");
            Console.WriteLine($"         unknown vendor : unknown product ({item.Vid:x4}:{item.Product:x4})");
            Console.WriteLine($"           -> usbip://{item.Host}:{item.RemotePort}/{item.BusId}");
            Console.WriteLine($"           -> remote bus/dev {item.BusNum:000}/{item.DevNum:000}");
        }
        return 0;
    case "detach":
        var port = int.TryParse(Option("-p", "--port"), out var number) ? number : 0;
        Attachment? found = null;
        Load(list =>
        {
            found = list.FirstOrDefault(item => item.Port == port);
            list.RemoveAll(item => item.Port == port);
        });
        if (found is null)
        {
            Console.Error.WriteLine($"error: invalid port {port}");
            return 1;
        }
        if (IsRunning(found.HolderPid)) Process.GetProcessById(found.HolderPid).Kill();
        Console.WriteLine($"port {port} is successfully detached");
        return 0;
    default:
        Console.Error.WriteLine("usage: usbip [--tcp-port P] attach -r HOST -b BUSID | port | detach -p N");
        return 2;
}

// The virtual controller's side of one attachment: import, enumerate once, then hold the connection.
async Task<int> HoldAsync(string host, int port, string busId)
{
    using var client = new TcpClient { NoDelay = true };
    var record = new byte[312];
    try
    {
        await client.ConnectAsync(host, port).WaitAsync(TimeSpan.FromSeconds(10));
        var stream = client.GetStream();
        var request = new byte[40];
        BinaryPrimitives.WriteUInt16BigEndian(request, 0x0111);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(2), 0x8003);
        Encoding.ASCII.GetBytes(busId, request.AsSpan(8));
        await stream.WriteAsync(request);
        var reply = new byte[8];
        await stream.ReadExactlyAsync(reply);
        if (BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(2)) != 0x0003 || BinaryPrimitives.ReadUInt32BigEndian(reply.AsSpan(4)) != 0)
        {
            Console.WriteLine($"error the server refused to export device {busId}");
            return 1;
        }
        await stream.ReadExactlyAsync(record);

        // CMD_SUBMIT GET_DESCRIPTOR(device), 18 bytes IN on endpoint 0.
        var submit = new byte[48];
        // This stub sends only this one URB, for the device descriptor. Under the usbip-win2
        // virtual controller, Windows goes on to read the configuration descriptor and select a
        // configuration, and this stub never does that.
        BinaryPrimitives.WriteUInt32BigEndian(submit, 1);
        BinaryPrimitives.WriteUInt32BigEndian(submit.AsSpan(4), 1);
        record.AsSpan(290, 2).CopyTo(submit.AsSpan(8)); // devid = busnum << 16 | devnum
        record.AsSpan(294, 2).CopyTo(submit.AsSpan(10));
        BinaryPrimitives.WriteUInt32BigEndian(submit.AsSpan(12), 1);
        BinaryPrimitives.WriteUInt32BigEndian(submit.AsSpan(24), 18);
        new byte[] { 0x80, 6, 0, 1, 0, 0, 18, 0 }.CopyTo(submit.AsSpan(40));
        await stream.WriteAsync(submit);
        var answer = new byte[48];
        await stream.ReadExactlyAsync(answer);
        var descriptor = new byte[BinaryPrimitives.ReadInt32BigEndian(answer.AsSpan(24))];
        await stream.ReadExactlyAsync(descriptor);
        if (BinaryPrimitives.ReadUInt32BigEndian(answer) != 3 || BinaryPrimitives.ReadInt32BigEndian(answer.AsSpan(20)) != 0
            || descriptor.Length != 18 || descriptor[1] != 1)
        {
            Console.WriteLine($"error device {busId} did not answer GET_DESCRIPTOR");
            return 1;
        }
    }
    catch (Exception exception) when (exception is SocketException or IOException or TimeoutException)
    {
        Console.WriteLine($"error cannot import {busId} from {host}:{port}: {exception.Message}");
        return 1;
    }

    var entry = new Attachment
    {
        Host = host, RemotePort = port, BusId = busId, HolderPid = Environment.ProcessId,
        BusNum = BinaryPrimitives.ReadUInt32BigEndian(record.AsSpan(288)), DevNum = BinaryPrimitives.ReadUInt32BigEndian(record.AsSpan(292)),
        Speed = BinaryPrimitives.ReadUInt32BigEndian(record.AsSpan(296)),
        Vid = BinaryPrimitives.ReadUInt16BigEndian(record.AsSpan(300)), Product = BinaryPrimitives.ReadUInt16BigEndian(record.AsSpan(302)),
    };
    Load(list =>
    {
        list.RemoveAll(item => !IsRunning(item.HolderPid));
        entry.Port = Enumerable.Range(1, 255).First(n => list.All(item => item.Port != n));
        list.Add(entry);
    });
    Console.WriteLine($"ok {entry.Port}");
    Console.Out.Flush();

    // Held until the server closes the connection (or detach ends this process): then the device is gone.
    try
    {
        // Here whatever the server sends is read and dropped. With usbip-win2, the driver hands
        // the device to Windows, which keeps submitting URBs over this connection.
        while (await client.GetStream().ReadAsync(new byte[4096]) > 0)
        {
        }
    }
    catch (IOException)
    {
    }
    Load(list => list.RemoveAll(item => item.HolderPid == Environment.ProcessId));
    return 0;
}

static bool IsRunning(int pid)
{
    try
    {
        using var process = Process.GetProcessById(pid);
        return !process.HasExited;
    }
    catch (ArgumentException)
    {
        return false;
    }
}

static string Speed(uint speed) => speed switch
{
    1 => "Low Speed(1.5Mbps)",
    2 => "Full Speed(12Mbps)",
    3 => "High Speed(480Mbps)",
    _ => "Super Speed(5Gbps)",
};

sealed class Attachment
{
    public int Port { get; set; }
    public string Host { get; set; } = "";
    public int RemotePort { get; set; }
    public string BusId { get; set; } = "";
    public int HolderPid { get; set; }
    public uint BusNum { get; set; }
    public uint DevNum { get; set; }
    public uint Speed { get; set; }
    public ushort Vid { get; set; }
    public ushort Product { get; set; }
}
