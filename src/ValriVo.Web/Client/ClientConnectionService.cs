/*
 * Runs remote USB connections on this computer, one background run per session. Start creates or
 * reattaches to a per-session Connection record and launches RunAsync, which gets a ticket from
 * the server, opens the relay, and may prefer a direct peer or a link stream. The chosen stream
 * feeds a loopback proxy that the usbip client attaches to; once the port is confirmed, the server
 * is told. The run then waits for the transfer to end and detaches the device. _proxyPorts is
 * shared across runs so that stale-attachment cleanup never removes a device another session is
 * using.
 */
using Microsoft.Extensions.Logging;
using ValriVo.Contracts;
using ValriVo.Infrastructure.Direct;
using ValriVo.Infrastructure.Relay;
using ValriVo.Infrastructure.WindowsUsb;
using ValriVo.Web.Remote;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ValriVo.Web.Client;

public sealed class ClientConnectionService : IAsyncDisposable {
    private readonly RemoteAccountService remote;
    private readonly IUsbipClientCli usbip;
    private readonly ILogger<ClientConnectionService> logger;
    /// <summary>
    /// Per-session records. A finished record stays here until Start replaces it or StopAsync
    /// removes it, so Find can still report its final status.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Connection> _connections = new();
    /// <summary>
    /// Maps each running loopback proxy port to its session. DetachStaleAsync reads the keys, and
    /// RunAsync's finally removes its own entry.
    /// </summary>
    private readonly ConcurrentDictionary<int, Guid> _proxyPorts = new();
    /// <summary>
    /// Limits how long IssueTicketAsync keeps retrying while the host reports
    /// host_relay_start_pending; with the default 1s back-off that is roughly 100 attempts.
    /// </summary>
    private static readonly TimeSpan HostReadyTimeout = TimeSpan.FromSeconds(100);
    private static readonly TimeSpan DirectAttemptTimeout = TimeSpan.FromSeconds(6);

    public ClientConnectionService(
        RemoteAccountService remote,
        IUsbipClientCli usbip,
        ILogger<ClientConnectionService> logger) {
        this.remote = remote;
        this.usbip = usbip;
        this.logger = logger;
    }

    /// Test seam: replaces the relay transport leg of <see cref="ConnectAsync"/>.
    public Func<ConnectTicket, CancellationToken, Task<RelayConnection>>? ConnectRelayOverride { get; init; }

    /// <summary>Optional second leg (remote access): a link stream to the host, preferred over the server relay.</summary>
    public Func<RemoteAccount, ConnectTicket, CancellationToken, Task<Stream>>? ConnectLink { get; init; }

    /// <summary>Optional periodic check for the live-path display while a link stream is in use.</summary>
    public Func<Guid, CancellationToken, Task<bool?>>? LinkIsDirect { get; init; }

    /// <summary>
    /// True peer-to-peer data leg. Tried before the link and the server relay; returning null
    /// falls back to the other paths. Off when the ticket carries no direct setup.
    /// </summary>
    public Func<RemoteAccount, ConnectTicket, TimeSpan, CancellationToken, Task<DirectPeer?>>? ConnectDirect { get; init; }

    /// <summary>Test seam for the host-not-ready back-off (default 1s).</summary>
    public TimeSpan PendingRetryDelay { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Kicks off a connection in the background; refreshing this page reattaches to it.</summary>
    public LocalConnectionStatus Start(RemoteAccount account, Guid sessionId) {
        // When the usbip client is missing, nothing is recorded, so Find will not return this
        // failed status.
        if (!usbip.Installed) {
            return new LocalConnectionStatus("failed", "这台电脑还不能接入远程 USB，请先安装连接组件。");
        }

        var created = new Connection();
        Connection connection;
        // The lock makes the check-then-replace of an ended record atomic among concurrent Start
        // calls. RunAsync starts only for the record actually stored, so a page refresh on a live
        // session gets the existing status and no second run.
        lock (_connections) {
            connection = _connections.GetOrAdd(sessionId, created);
            if (connection.Ended) {
                _connections[sessionId] = connection = created;
            }
            if (ReferenceEquals(connection, created)) {
                created.Task = RunAsync(account, sessionId, created);
            }
        }

        return connection.Status;
    }

    /// <summary>
    /// Returns null for a session never started or already removed by StopAsync.
    /// </summary>
    public LocalConnectionStatus? Find(Guid sessionId) => _connections.TryGetValue(sessionId, out Connection? connection) ? connection.Status : null;

    /// Tags each status tick with the live path of the backup link (direct versus server relay),
    /// refreshed about every 10 seconds.
    private async Task WatchLinkPathAsync(
        Connection connection,
        Guid sessionId,
        Func<Guid, CancellationToken, Task<bool?>> isDirect,
        CancellationToken cancellationToken) {
        // The previous label, so the path is logged only when it changes.
        string? last = null;
        try {
            while (!cancellationToken.IsCancellationRequested) {
                bool? direct = await isDirect(sessionId, cancellationToken);
                // A null answer from the probe means the path is unknown, shown as plain "Link".
                string label = direct == true ? "LinkDirect" : direct == false ? "LinkRelay" : "Link";
                connection.SetPath(label, direct);
                if (label != last) {
                    last = label;
                    logger.LogInformation("备用直连通道状态 Session={SessionId} Path={Path}", sessionId, label);
                }
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            }
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
        }
    }

    public async Task StopAsync(Guid sessionId) {
        // Removing the record first makes a repeated StopAsync a no-op and makes Find return null
        // from here on.
        if (!_connections.TryRemove(sessionId, out Connection? connection)) {
            return;
        }

        await connection.Cancellation.CancelAsync();
        if (connection.Task is not null) {
            // Waits at most 15 seconds; the continuation swallows both the timeout and the run's
            // own exception, so StopAsync does not throw for them.
            await connection.Task.WaitAsync(TimeSpan.FromSeconds(15)).ContinueWith(_ => { }, TaskScheduler.Default);
        }
    }

    private async Task RunAsync(RemoteAccount account, Guid sessionId, Connection connection) {
        // Yields so that Start, which calls this under its lock, gets the task back before any
        // connection work runs.
        await Task.Yield();
        CancellationToken cancellationToken = connection.Cancellation.Token;
        // devicePort is set only once the attachment is confirmed, and busId just before
        // attaching; the outer finally uses the pair to choose its cleanup.
        int? devicePort = null;
        string? busId = null;
        int proxyPort = 0;
        try {
            connection.Set("preparing", "正在等待对方电脑准备设备…");
            ConnectTicket ticket = await IssueTicketAsync(account, sessionId, cancellationToken);
            connection.Set("connecting", "正在把远程 USB 接入这台电脑…");
            // The relay is opened even when a direct or link stream is used. It stays open for the
            // whole transfer, and on those paths WatchClosedAsync reads it to notice when the peer
            // ends.
            Func<ConnectTicket, CancellationToken, Task<RelayConnection>> connectRelay = ConnectRelayOverride ?? ConnectRelayAsync;
            await using RelayConnection relay = await connectRelay(ticket, cancellationToken);
            DirectPeer? direct = null;
            Stream? link = null;
            try {
                // Paths are tried in order: direct, then link, then relay. The link is tried only
                // when the ticket carries direct setup.
                if (ticket.Direct is not null && ConnectDirect is { } connectDirect) {
                    direct = await connectDirect(account, ticket, DirectAttemptTimeout, cancellationToken);
                }
                if (direct is null && ticket.Direct is not null && ConnectLink is { } connectLink) {
                    link = await connectLink(account, ticket, cancellationToken);
                }
                // Example: direct null and link non-null gives "Link", with the Direct flag left
                // null until WatchLinkPathAsync reports.
                string path = direct is not null ? "Direct" : link is not null ? "Link" : "Relay";
                // Linked to the run's token, so StopAsync, the relay closing, or the cleanup below
                // all end the transfer. Only StopAsync cancels the outer token.
                using var transferStop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                Task? watchClosed = path == "Relay" ? null : WatchClosedAsync(relay.Stream, transferStop);
                using var proxy = new ClientLoopbackRelayProxy();
                proxyPort = proxy.Port;
                // Registered before any attach, so a concurrent DetachStaleAsync in another
                // session skips this proxy's attachment.
                _proxyPorts[proxy.Port] = sessionId;
                var turnaround = new RelayTurnaroundMeter();
                var urbMeter = new UsbIpUrbMeter(true);
                Task<RelayTransferResult> transfer = proxy.RunAsync(
                    direct?.Stream ?? link ?? relay.Stream,
                    ticket.Session.ExpiresAt,
                    transferStop.Token,
                    new RelayStreamObservers(turnaround, urbMeter));
                connection.SetPath(path, path == "Direct" ? true : path == "Relay" ? false : null);
                logger.LogInformation("远程 USB 的数据通路已选定 Session={SessionId} 通路={Path}", sessionId, path);
                if (path == "Link" && LinkIsDirect is { } isDirect) {
                    _ = WatchLinkPathAsync(connection, sessionId, isDirect, transferStop.Token);
                }

                Exception? error = null;
                try {
                    // Removes leftover attachments of this bus id from earlier runs before
                    // attaching again.
                    await DetachStaleAsync(ticket.BusId, proxy.Port, cancellationToken);
                    busId = ticket.BusId;
                    await usbip.AttachAsync("127.0.0.1", proxy.Port, ticket.BusId, cancellationToken);
                    // AttachAsync returns no port, so the port is found by polling the attachment
                    // list.
                    int localPort = await WaitForPortAsync(proxy.Port, ticket.BusId, cancellationToken);
                    devicePort = localPort;
                    await remote.SendAsync<SessionDto>(
                        account,
                        HttpMethod.Post,
                        $"api/sessions/{sessionId:D}/confirm",
                        new ConfirmRequest(direct is not null, path),
                        cancellationToken);
                    connection.Set("attached", "远程 USB 已接入这台电脑。");
                    logger.LogInformation("远程 USB 已接入 Session={SessionId} 本机端口={LocalPort}", sessionId, localPort);
                    try {
                        // An OperationCanceledException while the watcher has finished and the
                        // user has not stopped means the relay closed. That counts as a normal
                        // end, as do the I/O-type disconnects caught below.
                        await transfer;
                    } catch (OperationCanceledException) when (watchClosed is { IsCompleted: true } && !cancellationToken.IsCancellationRequested) {
                        // The peer's relay leg closed — the transfer is over as normally as a disconnect.
                    } catch (Exception exception) when (exception is IOException or System.Net.WebSockets.WebSocketException or RelayProtocolException) {
                        logger.LogInformation("远程 USB 的连接断开 Session={SessionId}：{Message}", sessionId, exception.Message);
                    }
                } catch (Exception exception) {
                    // Any other error is kept rather than thrown, so the transfer is still stopped
                    // and the meters logged first.
                    error = exception;
                }
                await transferStop.CancelAsync();
                try {
                    // Only waits for the proxy to wind down; its outcome was already handled above
                    // or is superseded by the stored error.
                    await transfer;
                } catch (Exception) {
                }
                string? turnaroundSummary = turnaround.Summary();
                if (turnaroundSummary is not null) {
                    logger.LogInformation("远程 USB 收发统计 Session={SessionId} 通路={Path} {Summary}", sessionId, path, turnaroundSummary);
                }
                logger.LogInformation("远程 USB 分层性能 Session={SessionId} 通路={Path} {Summary}", sessionId, path, urbMeter.Summary());
                if (error is not null) {
                    // Rethrows with the original stack trace; the outer catch then marks the run
                    // failed and releases the session.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
                }
                connection.Set("ended", "连接已结束。");
            } finally {
                if (link is not null) {
                    await link.DisposeAsync();
                }
                if (direct is not null) {
                    await direct.DisposeAsync();
                }
            }
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            // A user stop, including one during the ticket wait, ends as "ended"; the session is
            // not released here.
            connection.Set("ended", "连接已结束。");
        } catch (Exception exception) {
            logger.LogWarning("接入远程 USB 失败 Session={SessionId}：{Message}", sessionId, exception.Message);
            connection.Set("failed", FailureMessage(exception));
            // Tells the server to give up the session; failures of that call are only logged.
            await ReleaseQuietlyAsync(account, sessionId);
        } finally {
            // The attach was started but never confirmed, so whatever it may have left for this
            // bus id is cleared. This run's own proxy port is passed as its own, so its attachment
            // is not spared.
            if (devicePort is null && busId is not null) {
                try {
                    await DetachStaleAsync(busId, proxyPort, CancellationToken.None);
                } catch (Exception exception) {
                    logger.LogWarning("清理本机远程 USB 失败 BusId={BusId}：{Message}", busId, exception.Message);
                }
            }

            if (devicePort is { } port) {
                try {
                    await usbip.DetachAsync(port, CancellationToken.None);
                } catch (Exception exception) {
                    logger.LogWarning("移除本机远程 USB 失败 Port={Port}：{Message}", port, exception.Message);
                }
            }
            // proxyPort stays 0 when the run failed before creating the proxy; removing that key
            // is then a harmless no-op.
            _proxyPorts.TryRemove(proxyPort, out _);
            // Set only after all cleanup, so Start replaces this record only once its device is
            // gone.
            connection.Ended = true;
        }
    }

    private static async Task WatchClosedAsync(Stream relay, CancellationTokenSource transferStop) {
        var buffer = new byte[64];
        try {
            // Data read from the relay is discarded. A zero-byte read (peer closed), a listed
            // error, or cancellation all end the loop.
            while (await relay.ReadAsync(buffer, transferStop.Token) > 0) {
            }
        } catch (Exception exception) when (exception is IOException or System.Net.WebSockets.WebSocketException or OperationCanceledException or ObjectDisposedException) {
        }
        // RunAsync may already have disposed transferStop through its using once the transfer
        // finished.
        try {
            await transferStop.CancelAsync();
        } catch (ObjectDisposedException) {
        }
    }

    private async Task ReleaseQuietlyAsync(RemoteAccount account, Guid sessionId) {
        try {
            await remote.SendAsync<SessionDto>(account, HttpMethod.Post, $"api/sessions/{sessionId:D}/release", new { }, CancellationToken.None);
        } catch (Exception exception) when (exception is RemoteServiceException or HttpRequestException) {
            logger.LogInformation("通知服务端放弃连接没有完成 Session={SessionId}：{Message}", sessionId, exception.Message);
        }
    }

    /// <summary>
    /// Only host_relay_start_pending is retried, and only before the deadline; after that the
    /// exception propagates and FailureMessage maps it.
    /// </summary>
    private async Task<ConnectTicket> IssueTicketAsync(RemoteAccount account, Guid sessionId, CancellationToken cancellationToken) {
        DateTimeOffset deadline = DateTimeOffset.UtcNow + HostReadyTimeout;
        while (true) {
            try {
                return await remote.SendAsync<ConnectTicket>(account, HttpMethod.Post, $"api/sessions/{sessionId:D}/ticket", new { }, cancellationToken);
            } catch (RemoteServiceException exception) when (exception.Code == "host_relay_start_pending" && DateTimeOffset.UtcNow < deadline) {
                // The delay observes cancellation, so StopAsync ends the wait promptly.
                await Task.Delay(PendingRetryDelay, cancellationToken);
            }
        }
    }

    private static Task<RelayConnection> ConnectRelayAsync(ConnectTicket ticket, CancellationToken cancellationToken) =>
        WebSocketRelayConnector.ConnectAsync(new Uri(ticket.Relay.Url), ticket.Relay.Token, cancellationToken);

    /// <summary>
    /// Detaches attachments of this bus id that point to a loopback host and are not the proxy of
    /// another live session.
    /// </summary>
    private async Task DetachStaleAsync(string busId, int ownProxyPort, CancellationToken cancellationToken) {
        // Another concurrent connection's loopback proxy is also a 127.0.0.1 attachment —
        // a blanket match on the same bus id would pull its own device out.
        var inUseByOthers = _proxyPorts.Keys.Where(port => port != ownProxyPort).ToHashSet();
        foreach (int port in StaleAttachments(await usbip.ListAsync(cancellationToken), busId, inUseByOthers)) {
            await usbip.DetachAsync(port, cancellationToken);
        }
    }

    /// Attachments that point back at our own loopback proxy for this device — i.e. a previous
    /// run that did not clean up — but not one another connection still relies on.
    public static IEnumerable<int> StaleAttachments(
        IEnumerable<UsbipAttachedPort> ports,
        string busId,
        IReadOnlySet<int> proxyPortsInUseByOthers) =>
        ports.Where(port => string.Equals(port.RemoteBusId, busId, StringComparison.OrdinalIgnoreCase)
            && port.RemoteHost is "127.0.0.1" or "localhost"
            && !proxyPortsInUseByOthers.Contains(port.RemotePort))
            .Select(port => port.LocalPort)
            .ToArray();

    private async Task<int> WaitForPortAsync(int proxyPort, string busId, CancellationToken cancellationToken) {
        // Up to 20 polls 100 ms apart, about two seconds plus list time. The match uses both the
        // proxy port and the bus id.
        for (int attempt = 0; attempt < 20; attempt += 1) {
            IReadOnlyList<UsbipAttachedPort> ports = await usbip.ListAsync(cancellationToken);
            UsbipAttachedPort? port = ports.FirstOrDefault(port => port.RemotePort == proxyPort
                && string.Equals(port.RemoteBusId, busId, StringComparison.OrdinalIgnoreCase));
            if (port is not null) {
                return port.LocalPort;
            }
            await Task.Delay(100, cancellationToken);
        }

        // Caught by RunAsync's general handler, which shows this message through FailureMessage.
        throw new UsbipdCommandException("usbip_port_unconfirmed", "没能确认远程 USB 已接入这台电脑，请稍后再试。");
    }

    /// <summary>
    /// The pending-host code gets its own message; other remote and usbip errors show their own
    /// text, and anything else gets a generic one.
    /// </summary>
    private static string FailureMessage(Exception exception) => exception switch {
        RemoteServiceException { Code: "host_relay_start_pending" } => "对方电脑暂时没有准备好设备，请稍后再试。",
        RemoteServiceException remoteError => remoteError.Message,
        UsbipdCommandException usbipError => usbipError.Message,
        _ => "连接没有完成，请稍后再试。"
    };

    public async ValueTask DisposeAsync() {
        // Snapshots the keys because StopAsync removes entries; sessions are stopped one after
        // another, each waiting up to 15 seconds.
        foreach (Guid sessionId in _connections.Keys.ToArray()) {
            await StopAsync(sessionId);
        }
    }

    /// <summary>
    /// Per-session state shared between RunAsync, the link watcher and page reads. The status
    /// record is replaced whole rather than mutated.
    /// </summary>
    private sealed class Connection {
        public CancellationTokenSource Cancellation { get; } = new();
        public Task? Task { get; set; }
        /// <summary>
        /// Volatile so that Start, running on another thread, sees the end of cleanup.
        /// </summary>
        public volatile bool Ended;
        private readonly object _gate = new();
        /// <summary>
        /// Volatile so lock-free reads of Status get the latest record.
        /// </summary>
        private volatile LocalConnectionStatus _status = new("preparing", "正在准备连接…");
        public LocalConnectionStatus Status => _status;
        /// <summary>
        /// Set and SetPath each change only their own fields; the lock keeps one from overwriting
        /// the other's concurrent update.
        /// </summary>
        public void SetPath(string path, bool? direct) { lock (_gate) _status = _status with { Path = path, Direct = direct }; }
        public void Set(string state, string message) { lock (_gate) _status = _status with { State = state, Message = message }; }
    }
}
