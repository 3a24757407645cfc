using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using ValriVo.Contracts;
using ValriVo.Infrastructure.Direct;
using ValriVo.Infrastructure.Relay;
using ValriVo.Tests.Support;

namespace ValriVo.Tests;

/// <summary>远程 USB 的传输：替身的 WebSocket 中转，和本机上两个直连端。</summary>
[Collection(RemoteServiceCollection.Name)]
public sealed class RelayTransportTests(RemoteServiceFixture service)
{
    [Fact]
    public async Task Host_and_client_legs_of_one_session_carry_bytes_both_ways()
    {
        // One 20 s budget covers every network wait in this test, and cancelling it also ends the
        // stray peer below.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var owner = service.CreateClient((await service.SignInAsync("13900006101", "RELAY-HOST")).Token);
        (await owner.PostAsJsonAsync("api/host/heartbeat", new HeartbeatRequest("1.0.0", false,
            [new UsbReport("1-1", @"USB\VID_096E&PID_0703\R6101", "096E", "0703", "R6101", "飞天", "中转钥匙", "", "ok")]))).EnsureSuccessStatusCode();
        var share = (await owner.GetFromJsonAsync<ShareDto[]>("api/shares"))!.Single(item => item.Product == "中转钥匙");
        using var client = service.CreateClient((await service.SignInAsync("13900006102", "RELAY-CLIENT")).Token);
        var request = await PostAsync<RequestDto>(client, "api/connect", new ConnectRequest(share.ShareCode, "", "测试", 10));
        var sessionId = (await PostAsync<RequestDto>(owner, $"api/requests/{request.Id}/approve", new ReasonRequest(""))).SessionId!.Value;
        // The host picks up the approved session's relay address and token by long-polling for
        // work.
        var work = (await owner.GetFromJsonAsync<HostWork>("api/host/work?wait=5"))!;

        await using var host = await WebSocketRelayConnector.ConnectAsync(new Uri(work.Relay.Url), work.Relay.Token, timeout.Token);
        var ticket = await PostAsync<ConnectTicket>(client, $"api/sessions/{sessionId}/ticket", new { });
        await using var guest = await WebSocketRelayConnector.ConnectAsync(new Uri(ticket.Relay.Url), ticket.Relay.Token, timeout.Token);
        // 100,000 bytes from guest to host, then 10 back, over the relay.
        await AssertCarriesAsync(guest.Stream, host.Stream, 100_000, timeout.Token);
        await AssertCarriesAsync(host.Stream, guest.Stream, 10, timeout.Token);

        // 同一张票据里的 STUN：公网落点（这里是回环）排在候选最前面。
        var published = new TaskCompletionSource<IReadOnlyList<string>>();
        // The peer is given no counterpart candidates, so it can only publish its own and then
        // wait until it is cancelled.
        var peer = DirectPeer.ConnectAsync(new DirectPeerOptions
        {
            Key = RandomNumberGenerator.GetBytes(32),
            Stun = new IPEndPoint(IPAddress.Parse(ticket.Direct!.StunHost), ticket.Direct.StunPort),
            PublishCandidates = (list, _) => Task.FromResult(published.TrySetResult(list)),
            WaitForPeerCandidates = _ => Task.FromResult<IReadOnlyList<string>?>(null),
        }, NullLogger.Instance, timeout.Token);
        var candidates = await published.Task.WaitAsync(timeout.Token);
        // Cancelling the shared timeout is what makes the pending peer throw.
        await timeout.CancelAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => peer);
        Assert.StartsWith("127.0.0.1:", candidates[0]);
        Assert.All(candidates, candidate => Assert.EndsWith(candidates[0][10..], candidate));
    }

    [Fact]
    public void Meters_count_turnarounds_and_urbs_from_the_usbip_headers()
    {
        var (turnaround, urbs) = (new RelayTurnaroundMeter(), new UsbIpUrbMeter(true));
        var observers = new RelayStreamObservers(turnaround, urbs);
        var submit = new byte[48 + 4]; // CMD_SUBMIT 序号 7，写 4 字节，拆成两段到
        BinaryPrimitives.WriteUInt32BigEndian(submit, 1);
        BinaryPrimitives.WriteUInt32BigEndian(submit.AsSpan(4), 7);
        BinaryPrimitives.WriteUInt32BigEndian(submit.AsSpan(24), 4);
        var reply = new byte[48]; // RET_SUBMIT 序号 7
        BinaryPrimitives.WriteUInt32BigEndian(reply, 3);
        BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(4), 7);
        BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(24), 4);

        // 40 zero bytes stand in for the import request, followed by only the first 20 bytes of
        // the submit, so the meter has to hold a partial header.
        observers.Observe(RelayStreamDirection.ClientToProvider, [.. new byte[40], .. submit[..20]]);
        // No reply has arrived yet, so there is no turnaround to report.
        Assert.Null(turnaround.Summary());
        // A zero-filled import reply of 8 + 312 bytes.
        observers.Observe(RelayStreamDirection.ProviderToClient, new byte[8 + 312]);
        observers.Observe(RelayStreamDirection.ClientToProvider, submit[20..]);
        observers.Observe(RelayStreamDirection.ProviderToClient, reply);
        Assert.StartsWith("往返 2 次", turnaround.Summary()); // 导入一问一答，URB 一问一答
        // Submit seq 8 and, in the same chunk, an unlink (seq 9) of seq 8; the reply only answers
        // the unlink.
        observers.Observe(RelayStreamDirection.ClientToProvider, [.. RelayRulesTests.Submit(8, 8, new byte[8]), .. RelayRulesTests.Unlink(2, 9, 8)]);
        observers.Observe(RelayStreamDirection.ProviderToClient, RelayRulesTests.Unlink(4, 9, unchecked((uint)-104)));
        // Only seq 7, the 4-byte write, counts as a finished URB; seq 8 is counted as withdrawn.
        Assert.StartsWith("URB 1 个（读 0，写 1）", urbs.Summary());
        Assert.Contains("撤回 1 个，未回应 0 个", urbs.Summary());
    }

    [Fact]
    public async Task Relay_refuses_a_wrong_token()
    {
        // Turns the service address into a ws address on its relay path.
        var url = new Uri(service.BaseUrl.ToString().Replace("http", "ws") + "relay");
        var refused = await Assert.ThrowsAsync<RelayProtocolException>(
            () => WebSocketRelayConnector.ConnectAsync(url, "不是票据", CancellationToken.None));
        Assert.Equal("relay_token_invalid", refused.Code);
    }

    [Fact]
    public async Task Two_direct_peers_on_this_machine_carry_bytes_both_ways_and_the_end()
    {
        // Both ends use the same 32-byte key, so they are able to connect.
        var key = RandomNumberGenerator.GetBytes(32);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var (hostTask, clientTask) = Pair(key, key, timeout.Token);
        await using var host = (await hostTask)!;
        await using var client = (await clientTask)!;

        await AssertCarriesAsync(client.Stream, host.Stream, 1_000_000, timeout.Token);
        await AssertCarriesAsync(host.Stream, client.Stream, 10, timeout.Token);
        await client.DisposeAsync();
        // After the client closes, the host's read returns 0, so the end of the stream reaches the
        // other side.
        Assert.Equal(0, await host.Stream.ReadAsync(new byte[1], timeout.Token));
    }

    [Fact]
    public async Task Peer_with_another_key_does_not_connect()
    {
        // With different keys, neither end connects; both wait until the 2 s timeout cancels them.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        var (host, client) = Pair(RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(32), timeout.Token);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => host);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client);
    }

    /// <summary>两端的候选当场交给对方；各自前面还插一条不是 IPv4 的 link 候选。</summary>
    private static (Task<DirectPeer?> Host, Task<DirectPeer?> Client) Pair(byte[] hostKey, byte[] clientKey, CancellationToken token)
    {
        var (toHost, toClient) = (new TaskCompletionSource<IReadOnlyList<string>>(), new TaskCompletionSource<IReadOnlyList<string>>());
        Task<DirectPeer?> Connect(bool isHost, byte[] key, TaskCompletionSource<IReadOnlyList<string>> mine,
            TaskCompletionSource<IReadOnlyList<string>> theirs) => DirectPeer.ConnectAsync(new DirectPeerOptions
            {
                IsHost = isHost, Key = key, IncludeLoopback = true,
                PublishCandidates = (list, _) => Task.FromResult(theirs.TrySetResult(["link:100.64.0.1", .. list])),
                WaitForPeerCandidates = async cancellationToken => await mine.Task.WaitAsync(cancellationToken),
            }, NullLogger.Instance, token);
        // Wired crosswise: the host publishes into toClient and waits on toHost, and the client
        // does the opposite.
        return (Connect(true, hostKey, toHost, toClient), Connect(false, clientKey, toClient, toHost));
    }

    private static async Task AssertCarriesAsync(Stream from, Stream to, int length, CancellationToken token)
    {
        var sent = RandomNumberGenerator.GetBytes(length);
        // The write starts before the read, so a large payload cannot stall while nothing is
        // reading the other end.
        var writing = from.WriteAsync(sent, token).AsTask();
        var received = new byte[length];
        await to.ReadExactlyAsync(received, token);
        await writing;
        Assert.Equal(sent, received);
    }

    private static async Task<T> PostAsync<T>(HttpClient client, string path, object body)
    {
        var response = await client.PostAsJsonAsync(path, body);
        response.EnsureSuccessStatusCode();
        // The body is assumed not to be null once the status is a success.
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }
}
