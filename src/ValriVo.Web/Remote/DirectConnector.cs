/*
 * Sets up a direct peer-to-peer session for a remote-control session, or returns null so the
 * caller can fall back to relaying. It builds DirectPeerOptions from the session ticket: the
 * base64 key, an IPv4 STUN endpoint and two callbacks. One callback uploads local candidates with
 * an HTTP PUT, and the other long-polls with a GET for the peer's candidates. Both go through
 * RemoteAccountService on the same candidates path. DirectPeer.ConnectAsync then drives the
 * exchange under a token that cancels on either the caller's token or the optional time budget.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ValriVo.Contracts;
using ValriVo.Infrastructure.Direct;

namespace ValriVo.Web.Remote;

/// <summary>建立直连 P2P 会话的业务壳，把 Agent 与客户端共用的 <see cref="DirectPeer"/> 接到远控接口上。</summary>
/// <remarks>
/// 候选通过 <see cref="RemoteAccountService"/> 已有的认证 HTTP 客户端上报与等待。
/// </remarks>
public sealed class DirectConnector
{
    /// <summary>长轮询请求的超时上限，留出余量大于 <see cref="WaitSeconds"/>。</summary>
    private static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds(35);

    /// <summary>
    /// Timeout for the PUT that publishes local candidates.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Sent as the wait query value. The server may hold the GET for this many seconds, so
    /// WaitTimeout (35 s) stays above it.
    /// </summary>
    private const int WaitSeconds = 20;

    private readonly RemoteAccountService _remote;
    private readonly ILogger<DirectConnector> _logger;

    public DirectConnector(RemoteAccountService remote, ILogger<DirectConnector> logger)
    {
        _remote = remote;
        _logger = logger;
    }

    /// <summary>允许把自身回环地址列为候选 —— 仅便于本机联调，正式部署保持关闭。</summary>
    public bool AllowLoopback { get; init; }

    /// <summary>追加在本机实测候选最前面的一条候选，由调用方提供；返回 null 时不追加。</summary>
    public Func<Guid, string?>? ExtraCandidate { get; init; }

    /// <summary>建立直连会话；超时或失败返回 null 交由调用方回落到中转。</summary>
    public async Task<DirectPeer?> ConnectAsync(RemoteAccount account, Guid sessionId, DirectTicket ticket,
        bool isHost, TimeSpan? giveUpAfter = null, CancellationToken cancellationToken = default)
    {
        // The linked source lets the optional budget cancel the attempt without cancelling the
        // caller's token. The first catch filter relies on that difference.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (giveUpAfter is { } budget)
        {
            attempt.CancelAfter(budget);
        }

        try
        {
            // The PUT and the long-poll GET use this same resource.
            var path = $"api/sessions/{sessionId:D}/direct/candidates";
            var options = new DirectPeerOptions
            {
                IsHost = isHost,
                DiagnosticSessionId = sessionId,
                Key = Convert.FromBase64String(ticket.KeyBase64),
                Stun = await ResolveAsync(ticket, attempt.Token),
                IncludeLoopback = AllowLoopback,
                PublishCandidates = async (localCandidates, token) =>
                {
                    // The caller's extra candidate goes first. For example, extra "x" with local
                    // [a, b] publishes [x, a, b].
                    IReadOnlyList<string> candidates = ExtraCandidate?.Invoke(sessionId) is { } extra
                        ? [extra, .. localCandidates]
                        : localCandidates;
                    await _remote.SendOptionalAsync<object>(
                        account, HttpMethod.Put, path, new DirectCandidates(candidates),
                        RequestTimeout, token);
                },
                WaitForPeerCandidates = async token =>
                {
                    // Long-polls for the peer's candidates, allowing up to 35 s for a server wait
                    // of 20 s.
                    var candidates = await _remote.SendOptionalAsync<DirectCandidates>(
                        account, HttpMethod.Get, $"{path}?wait={WaitSeconds}", null,
                        WaitTimeout, token);
                    // An empty response gives a null list to DirectPeer.
                    return candidates?.Candidates;
                },
            };
            return await DirectPeer.ConnectAsync(options, _logger, attempt.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the budget expired. If the caller's token was cancelled, the
            // filter fails and the exception propagates.
            _logger.LogInformation("直连没有在限定时间内建立 Session={SessionId}", sessionId);
            return null;
        }
        catch (Exception ex) when (ex is RemoteServiceException or HttpRequestException or SocketException or FormatException or ArgumentException)
        {
            // Also covers a malformed KeyBase64 (FormatException) and DNS failures during STUN
            // resolution, since both run inside this try.
            _logger.LogInformation("直连没有建立 Session={SessionId}：{Message}", sessionId, ex.Message);
            return null;
        }
    }

    /// <summary>解析 STUN 落点；优先使用会话票据里的 IP 字面量，省掉一次 DNS 查询。</summary>
    private static async Task<IPEndPoint?> ResolveAsync(DirectTicket ticket, CancellationToken cancellationToken)
    {
        // An out-of-range port or a blank host means no STUN endpoint.
        if (ticket.StunPort is <= 0 or > 65535 || string.IsNullOrWhiteSpace(ticket.StunHost))
        {
            return null;
        }

        // An IP literal skips DNS, but an IPv6 literal yields null because only IPv4 is used.
        if (IPAddress.TryParse(ticket.StunHost, out var literal))
        {
            return literal.AddressFamily == AddressFamily.InterNetwork
                ? new IPEndPoint(literal, ticket.StunPort) : null;
        }

        // Only IPv4 addresses are requested, and the first one returned is used.
        var addresses = await Dns.GetHostAddressesAsync(ticket.StunHost, AddressFamily.InterNetwork, cancellationToken);
        return addresses.Length > 0 ? new IPEndPoint(addresses[0], ticket.StunPort) : null;
    }
}
