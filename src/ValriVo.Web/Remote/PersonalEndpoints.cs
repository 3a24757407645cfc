/*
 * Exposes HTTP endpoints under /api/personal that let a signed-in user work with their shares,
 * connection requests and sessions by forwarding each call to a remote service through
 * RemoteAccountService. Every handler runs inside WithAccount, which finds the account for the
 * current request and answers 401 with a JSON error when none is found; otherwise it passes the
 * handler to RemoteEndpoints.Run. Handlers first validate or normalize input (trimming text,
 * defaulting minutes, checking decision names) and then call the remote API by relative path. They
 * reshape the returned DTOs through MapShare, MapRequest and MapSession into anonymous camelCase
 * objects, some with display text. The session endpoints also use an optional
 * ClientConnectionService to report or stop local connections.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ValriVo.Contracts;

namespace ValriVo.Web.Remote;

public static class PersonalEndpoints
{
    /// <summary>
    /// Ordinal comparison makes the check case-sensitive, so a route value such as "Approve" is
    /// refused with 404 at the decision endpoint. Only a value that passes this check is put into
    /// the remote path.
    /// </summary>
    private static readonly HashSet<string> Decisions = new(StringComparer.Ordinal) { "approve", "reject", "cancel" };
    /// <summary>
    /// Requested minutes are kept only within 5..480 inclusive; null or any value outside that
    /// range becomes 30. For example, 2 gives 30, 480 stays 480 and 500 gives 30.
    /// </summary>
    private const int DefaultMinutes = 30;
    private const int MinMinutes = 5;
    private const int MaxMinutes = 480;

    /// <summary>
    /// These records bind JSON request bodies for the endpoints below.
    /// </summary>
    public sealed record PasswordInput(string Password);
    public sealed record AccountPasswordInput(string Password, string Code);
    public sealed record ShareCodeInput(string ShareCode);
    public sealed record ConnectInput(string ShareCode, string Password, string Purpose, int? Minutes);
    public sealed record ReasonInput(string Reason);

    public static IEndpointRouteBuilder MapPersonalEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/personal");
        // onThisComputer is derived per share. When the share has no DeviceId (Guid.Empty), its
        // IsOnline flag is used instead. Otherwise the flag is true only when the share's device
        // equals the logged-in device, so a share that is online on another device reports false.
        group.MapGet("/overview", async (HttpContext context, RemoteAccountService remote, CancellationToken ct) => await WithAccount(context, remote, async account =>
        {
            var shares = await remote.SendAsync<List<ShareDto>>(account, HttpMethod.Get, "api/shares", null, ct);
            var deviceId = account.Login.DeviceId;
            return new
            {
                displayName = account.Login.DisplayName,
                items = shares.Select(share => MapShare(share, share.DeviceId == Guid.Empty ? share.IsOnline : share.DeviceId == deviceId))
            };
        }));
        group.MapGet("/ads", async (HttpContext context, RemoteAccountService remote, CancellationToken ct) =>
            await WithAccount(context, remote, account => remote.SendAsync<AdsDto>(account, HttpMethod.Get, "api/ads", null, ct)));
        // The quote query body is forwarded unchanged, and the remote list is returned as is.
        group.MapPost("/ads/premium-quote", async (PremiumQuoteQuery input, HttpContext context, RemoteAccountService remote, CancellationToken ct) =>
            await WithAccount(context, remote, account => remote.SendAsync<List<PremiumQuoteItem>>(account, HttpMethod.Post, "api/ads/premium-quote", input, ct)));
        group.MapGet("/account", async (HttpContext context, RemoteAccountService remote, CancellationToken ct) => await WithAccount(context, remote, async account =>
        {
            var me = await remote.SendAsync<AccountDto>(account, HttpMethod.Get, "api/account", null, ct);
            // Only these three fields reach the client, and the phone number is the masked value
            // from the remote service.
            return new { displayName = me.DisplayName, phoneNumber = me.MaskedPhoneNumber, hasPassword = me.HasPassword };
        }));
        group.MapPost("/account/password-code", async (HttpContext context, RemoteAccountService remote, CancellationToken ct) => await WithAccount(context, remote, async account =>
        {
            // An empty object is sent as the POST body. The response gives the masked number and
            // how long to wait before another code can be sent.
            var result = await remote.SendAsync<SmsCodeSent>(account, HttpMethod.Post, "api/account/sms-code", new { }, ct);
            return new { maskedPhoneNumber = result.MaskedPhoneNumber, resendAfterSeconds = result.ResendAfterSeconds };
        }));
        group.MapPut("/account/password", async (AccountPasswordInput input, HttpContext context, RemoteAccountService remote, CancellationToken ct) => await WithAccount(context, remote, async account =>
        {
            // The password is only checked with IsNullOrEmpty, so a whitespace-only password
            // passes and is sent untrimmed. The code must contain a non-space character and is
            // trimmed before sending.
            if (string.IsNullOrEmpty(input.Password) || string.IsNullOrWhiteSpace(input.Code))
            {
                throw new RemoteServiceException(StatusCodes.Status400BadRequest, "password_code_required", "请输入新密码和短信验证码。");
            }
            // SendOptionalAsync is given an explicit RequestTimeout, and any response content is
            // ignored; the client only receives handled = true.
            await remote.SendOptionalAsync<object>(account, HttpMethod.Put, "api/account/password",
                new SetPasswordRequest(input.Password, input.Code.Trim()), RemoteAccountService.RequestTimeout, ct);
            return new { handled = true };
        }));
        // The sharing request body is forwarded as is. MapShare's default sets onThisComputer to
        // true.
        group.MapPut("/shares/{id:guid}/sharing", async (Guid id, SharingRequest input, HttpContext context, RemoteAccountService remote, CancellationToken ct) =>
            await WithAccount(context, remote, async account => MapShare(await remote.SendAsync<ShareDto>(account, HttpMethod.Put, $"api/shares/{id:D}/sharing", input, ct))));
        // A blank or whitespace-only password is sent as null; any other password is trimmed.
        group.MapPut("/shares/{id:guid}/password", async (Guid id, PasswordInput input, HttpContext context, RemoteAccountService remote, CancellationToken ct) =>
            await WithAccount(context, remote, async account => MapShare(await remote.SendAsync<ShareDto>(account, HttpMethod.Put, $"api/shares/{id:D}/password",
                new SharePasswordRequest(string.IsNullOrWhiteSpace(input.Password) ? null : input.Password.Trim()), ct))));
        // A null DisplayName becomes an empty string. The result is explicitly marked as on this
        // computer.
        group.MapPut("/shares/{id:guid}/name", async (Guid id, RenameRequest input, HttpContext context, RemoteAccountService remote, CancellationToken ct) =>
            await WithAccount(context, remote, async account => MapShare(await remote.SendAsync<ShareDto>(account, HttpMethod.Put, $"api/shares/{id:D}/name",
                new RenameRequest(input.DisplayName?.Trim() ?? string.Empty), ct), true)));
        group.MapPost("/resolve", async (ShareCodeInput input, HttpContext context, RemoteAccountService remote, CancellationToken ct) =>
            await WithAccount(context, remote, async account =>
            {
                // ResolveAsync trims the code and turns null into an empty string before the
                // remote lookup.
                var share = await ResolveAsync(remote, account, input.ShareCode, ct);
                // A share is connectable only when it is both online and sharing. The message
                // checks online status first, so an offline share gets the offline text whether or
                // not sharing is on.
                var connectable = share.IsOnline && share.ShareEnabled;
                return new
                {
                    shareCode = share.ShareCode,
                    displayName = share.DisplayName,
                    hasPassword = share.HasPassword,
                    connectable,
                    message = connectable ? "可连接" : !share.IsOnline ? "对方不在线" : "对方未开放共享"
                };
            }));
        group.MapPost("/connect", async (ConnectInput input, HttpContext context, RemoteAccountService remote, CancellationToken ct) =>
            await WithAccount(context, remote, async account =>
            {
                // Invalid or missing minutes fall back silently instead of producing an error.
                var minutes = input.Minutes is >= MinMinutes and <= MaxMinutes ? input.Minutes.Value : DefaultMinutes;
                // Unlike ResolveAsync, the share code here is not trimmed, only null-guarded. A
                // blank password is sent as null, and the purpose is trimmed or empty.
                var request = await remote.SendAsync<RequestDto>(account, HttpMethod.Post, "api/connect",
                    new ConnectRequest(input.ShareCode ?? string.Empty, string.IsNullOrWhiteSpace(input.Password) ? null : input.Password.Trim(),
                        input.Purpose?.Trim() ?? string.Empty, minutes), ct);
                return new { id = request.Id, sessionId = request.SessionId, state = request.State };
            }));
        group.MapGet("/requests", async (HttpContext context, RemoteAccountService remote, CancellationToken ct) => await WithAccount(context, remote, async account =>
        {
            var requests = await remote.SendAsync<List<RequestDto>>(account, HttpMethod.Get, "api/requests", null, ct);
            // The lists are split by the logged-in user id. A request the user made to their own
            // share lands only in outgoing, because incoming excludes the user as requester.
            // Requests where the user is neither owner nor requester are dropped.
            var me = account.Login.UserId;
            return new
            {
                incoming = requests.Where(item => item.OwnerUserId == me && item.RequesterUserId != me).Select(MapRequest),
                outgoing = requests.Where(item => item.RequesterUserId == me).Select(MapRequest)
            };
        }));
        group.MapGet("/requests/{id:guid}", async (Guid id, HttpContext context, RemoteAccountService remote, CancellationToken ct) =>
            await WithAccount(context, remote, async account =>
            {
                var requests = await remote.SendAsync<List<RequestDto>>(account, HttpMethod.Get, "api/requests", null, ct);
                // The full request list is fetched and searched locally, so an id the remote list
                // does not contain yields 404 request_not_found.
                var item = requests.FirstOrDefault(i => i.Id == id) ?? throw new RemoteServiceException(StatusCodes.Status404NotFound, "request_not_found", "没有找到这条申请。");
                // Here incoming only compares the owner, so a request to the user's own share
                // reports true even though the list endpoint puts it under outgoing.
                return new { request = MapRequest(item), incoming = item.OwnerUserId == account.Login.UserId };
            }));
        group.MapPost("/requests/{id:guid}/{decision}", async (Guid id, string decision, ReasonInput? input, HttpContext context, RemoteAccountService remote, CancellationToken ct) =>
            await WithAccount(context, remote, async account =>
            {
                // The decision is checked before any remote call, so an unsupported action never
                // reaches the remote service.
                if (!Decisions.Contains(decision))
                {
                    throw new RemoteServiceException(StatusCodes.Status404NotFound, "unknown_action", "不支持这个操作。");
                }
                // The body is optional, so a missing body sends a null reason.
                var result = await remote.SendAsync<RequestDto>(account, HttpMethod.Post, $"api/requests/{id:D}/{decision}", new ReasonRequest(input?.Reason), ct);
                return new { id = result.Id, state = result.State, sessionId = result.SessionId };
            }));
        group.MapGet("/sessions", async (HttpContext context, RemoteAccountService remote, CancellationToken ct) => await WithAccount(context, remote, async account =>
        {
            var sessions = await remote.SendAsync<List<SessionDto>>(account, HttpMethod.Get, "api/sessions", null, ct);
            // GetService returns null when the service is not registered, and then every item's
            // local value is null.
            var connections = context.RequestServices.GetService<ValriVo.Web.Client.ClientConnectionService>();
            // Only the user's own sessions in Reserved, Connecting or InUse are listed. Released,
            // Expired and Faulted sessions are left out.
            return sessions.Where(item => item.RequesterUserId == account.Login.UserId &&
                item.State is "Reserved" or "Connecting" or "InUse")
                .Select(item => new
                {
                    id = item.Id,
                    shareName = item.ShareName,
                    state = item.State,
                    expiresAt = item.ExpiresAt,
                    connectedAt = item.ConnectedAt,
                    local = connections?.Find(item.Id)
                });
        }));
        group.MapGet("/sessions/{id:guid}", async (Guid id, HttpContext context, RemoteAccountService remote, CancellationToken ct) =>
            await WithAccount(context, remote, async account => MapSession(await remote.SendAsync<SessionDto>(account, HttpMethod.Get, $"api/sessions/{id:D}", null, ct))));
        group.MapPost("/sessions/{id:guid}/release", async (Guid id, HttpContext context, RemoteAccountService remote, CancellationToken ct) =>
            await WithAccount(context, remote, async account =>
            {
                // The local client connection for the session is stopped first, when the service
                // is registered, and only then is the remote release requested. If the remote call
                // then throws, the local connection stays stopped.
                var clientConnections = context.RequestServices.GetService<ValriVo.Web.Client.ClientConnectionService>();
                if (clientConnections is not null)
                {
                    await clientConnections.StopAsync(id);
                }
                var released = await remote.SendAsync<SessionDto>(account, HttpMethod.Post, $"api/sessions/{id:D}/release", new { }, ct);
                return MapSession(released);
            }));
        return app;
    }

    /// <summary>
    /// This is shared with the /resolve endpoint; a null code is sent as an empty string after
    /// trimming.
    /// </summary>
    internal static Task<SharePreviewDto> ResolveAsync(RemoteAccountService remote, RemoteAccount account, string shareCode, CancellationToken ct)
        => remote.SendAsync<SharePreviewDto>(account, HttpMethod.Post, "api/shares/resolve", new ResolveShareRequest(shareCode?.Trim() ?? string.Empty), ct);

    /// <summary>
    /// onThisComputer defaults to true, so callers that do not compute it report the share as
    /// local.
    /// </summary>
    private static object MapShare(ShareDto share, bool onThisComputer = true) => new
    {
        onThisComputer,
        id = share.Id,
        shareCode = share.ShareCode,
        displayName = share.DisplayName,
        requiresName = share.RequiresName,
        manufacturer = share.Manufacturer,
        product = share.Product,
        vid = share.Vid,
        pid = share.Pid,
        serialNumberMasked = share.SerialNumberMasked,
        isOnline = share.IsOnline,
        shareEnabled = share.ShareEnabled,
        hasPassword = share.HasPassword,
        activeSessionId = share.ActiveSessionId,
        lastSeenAt = share.LastSeenAt
    };

    /// <summary>
    /// Known request states get fixed display text; any other state falls back to a generic
    /// in-progress text while the raw state is still returned.
    /// </summary>
    private static object MapRequest(RequestDto item) => new
    {
        id = item.Id,
        sessionId = item.SessionId,
        shareName = item.ShareName,
        requesterName = item.RequesterName,
        purpose = item.Purpose,
        minutes = item.Minutes,
        usedPassword = item.UsedPassword,
        state = item.State,
        stateText = item.State switch
        {
            "PendingOwnerApproval" => "等待同意",
            "Fulfilled" => "已同意",
            "Rejected" => "已拒绝",
            "Cancelled" => "已取消",
            "Expired" => "已过期",
            _ => "处理中"
        },
        reason = item.Reason,
        createdAt = item.CreatedAt
    };

    /// <summary>
    /// Session states map to display text the same way, with unknown states falling back to the
    /// generic text.
    /// </summary>
    private static object MapSession(SessionDto session) => new
    {
        id = session.Id,
        requestId = session.RequestId,
        purpose = session.Purpose,
        state = session.State,
        stateText = session.State switch
        {
            "Reserved" => "已预留，等待连接",
            "Connecting" => "正在连接",
            "InUse" => "使用中",
            "Released" => "已释放",
            "Expired" => "已到期",
            "Faulted" => "连接中断",
            _ => "处理中"
        },
        createdAt = session.CreatedAt,
        expiresAt = session.ExpiresAt,
        connectedAt = session.ConnectedAt,
        releasedAt = session.ReleasedAt,
        resultCode = session.ResultCode
    };

    /// <summary>
    /// The account key is read from the request and looked up. When no account is found, a 401
    /// login_required JSON result is returned without running the action. Otherwise the action runs
    /// inside RemoteEndpoints.Run, which gives it the found account. The method returns the task
    /// directly instead of awaiting it.
    /// </summary>
    private static Task<IResult> WithAccount<T>(HttpContext context, RemoteAccountService remote, Func<RemoteAccount, Task<T>> action)
    {
        var account = remote.Find(RemoteEndpoints.ReadKey(context));
        return account is null
            ? Task.FromResult<IResult>(Results.Json(new { error = "login_required", message = "请先登录。" },
                statusCode: StatusCodes.Status401Unauthorized))
            : RemoteEndpoints.Run(() => action(account));
    }
}
