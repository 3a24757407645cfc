// Stands in for the overlay link's sidecar program (valrivo-link); there is no overlay network to join here.
//   valrivo-link up --control-url U --auth-key K --state DIR   records the join in DIR
//   valrivo-link ip --state DIR                                 prints this machine's link address (loopback here)
//   valrivo-link status --state DIR --peer ADDR                 prints direct (a loopback peer) or relay
using System.Net;

var options = new Dictionary<string, string>();
for (var i = 1; i + 1 < args.Length; i += 2)
{
    options[args[i]] = args[i + 1];
}

if (options.GetValueOrDefault("--state") is not { Length: > 0 } state)
{
    return Fail("缺少 --state。");
}

var joined = Path.Combine(state, "joined");
switch (args[0])
{
    case "up" when options.GetValueOrDefault("--control-url") is { Length: > 0 } && options.GetValueOrDefault("--auth-key") is { Length: > 0 }:
        Directory.CreateDirectory(state);
        File.WriteAllText(joined, Environment.GetEnvironmentVariable("VALRIVO_LINK_ADDRESS") ?? IPAddress.Loopback.ToString());
        return 0;
    case "ip" when File.Exists(joined):
        Console.WriteLine(File.ReadAllText(joined).Trim());
        return 0;
    case "status" when File.Exists(joined) && IPAddress.TryParse(options.GetValueOrDefault("--peer"), out var peer):
        Console.WriteLine(IPAddress.IsLoopback(peer) ? "direct" : "relay");
        return 0;
    default:
        return Fail($"用不了“{string.Join(' ', args)}”：先 up 加入，再 ip 或 status --peer。");
}

static int Fail(string message)
{
    Console.Error.WriteLine(message);
    return 1;
}
