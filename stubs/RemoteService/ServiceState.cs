// Stand-in for the ValriVo service (a server that commands other machines, with SMS sign-in and ad services inside);
// the real service is not in this repository. This file keeps its state in memory: accounts, devices, shares, requests, sessions, host work.
using System.Security.Cryptography;
using ValriVo.Contracts;

namespace ValriVo.RemoteService;

/// <summary>以 ApiError(Code, Message) 和 HTTP 状态码回给调用方的错误。</summary>
public sealed class ApiException(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

/// <summary>出示 Bearer 令牌的调用方（用户 + 设备）；minimal API 参数绑定时验证令牌，无效答 401。</summary>
internal sealed record Caller(User User, Device Device, string Token)
{
    public static ValueTask<Caller?> BindAsync(HttpContext context) =>
        ValueTask.FromResult<Caller?>(context.RequestServices.GetRequiredService<ServiceState>().Auth(context));
}

internal sealed class User(string phone)
{
    public Guid Id { get; } = Guid.NewGuid();
    public string Phone { get; } = phone;
    public string DisplayName => "用户" + Phone[^4..];
    public string? PasswordHash { get; set; }
    public string LinkKey { get; } = ServiceState.RandomToken();
}

internal sealed class Device(Guid userId, string machineCode)
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid UserId { get; } = userId;
    public string MachineCode { get; } = machineCode;
    public string Name { get; set; } = "";
    public bool PreferDirect { get; set; } = true;
    public Queue<Session> Work { get; } = new();
}

internal sealed class Share(User owner, Device device, string key, string code, UsbReport report)
{
    public Guid Id { get; } = Guid.NewGuid();
    public User Owner { get; } = owner;
    public Device Device { get; } = device;
    public string Key { get; } = key;
    public string Code { get; } = code;
    public UsbReport Report { get; set; } = report;
    public string? Name { get; set; }
    public bool Enabled { get; set; } = true;
    public string? PasswordHash { get; set; }
    public DateTimeOffset LastSeen { get; set; }
    public string DisplayName => Name ?? (string.IsNullOrWhiteSpace(Report.Product) ? "USB 设备" : Report.Product);
    public string OpeningKey => $"{Report.Vid}:{Report.Pid}".ToUpperInvariant();
}

internal sealed class AccessRequest(Share share, User requester, string purpose, int minutes, bool usedPassword)
{
    public Guid Id { get; } = Guid.NewGuid();
    public Share Share { get; } = share;
    public User Requester { get; } = requester;
    public string Purpose { get; } = purpose;
    public int Minutes { get; } = minutes;
    public bool UsedPassword { get; } = usedPassword;
    public string State { get; set; } = ServiceState.Pending;
    public string Reason { get; set; } = "";
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? DecidedAt { get; set; }
    public Session? Session { get; set; }
}

internal sealed class Session(AccessRequest request)
{
    public Guid Id { get; } = Guid.NewGuid();
    public AccessRequest Request { get; } = request;
    public Share Share => Request.Share;
    public string State { get; set; } = SessionStates.Reserved;
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ExpiresAt { get; } = DateTimeOffset.UtcNow.AddMinutes(request.Minutes);
    public DateTimeOffset? ConnectedAt { get; set; }
    public DateTimeOffset? ReleasedAt { get; set; }
    public string? ResultCode { get; set; }
    public string HostToken { get; } = ServiceState.RandomToken();
    public string ClientToken { get; } = ServiceState.RandomToken();
    public string KeyBase64 { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    public DirectCandidates? HostCandidates { get; set; }
    public DirectCandidates? ClientCandidates { get; set; }
    public RelayPair Relay { get; } = new();
    public bool IsActive => State is SessionStates.Reserved or SessionStates.Connecting or SessionStates.InUse;
}

internal static class Passwords
{
    public static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return $"{Convert.ToBase64String(salt)}:{Convert.ToBase64String(Derive(password, salt))}";
    }

    public static bool Verify(string? password, string? hash) =>
        password is not null && hash?.Split(':') is [var salt, var expected]
        && CryptographicOperations.FixedTimeEquals(Derive(password, Convert.FromBase64String(salt)), Convert.FromBase64String(expected));

    private static byte[] Derive(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 50_000, HashAlgorithmName.SHA256, 32);
}

/// <summary>服务的全部内存状态与规则；一把锁保护全部数据，长轮询等待状态变化的信号。</summary>
internal sealed class ServiceState(ILogger logger, string stunHost, int stunPort, CancellationToken stopping)
{
    public const string Pending = "PendingOwnerApproval";
    private static readonly TimeSpan OnlineWindow = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);
    private const string ShareCodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly Lock _gate = new();
    private readonly Dictionary<string, User> _users = new();
    private readonly Dictionary<string, (string Code, DateTimeOffset ExpiresAt)> _codes = new();
    private readonly Dictionary<string, Caller> _tokens = new();
    private readonly List<Device> _devices = [];
    private readonly List<Share> _shares = [];
    private readonly List<AccessRequest> _requests = [];
    private readonly Dictionary<Guid, Session> _sessions = new();
    private readonly Dictionary<string, (Session Session, bool Host)> _relayTokens = new();
    private readonly Dictionary<string, UsbOpeningSample> _samples = new();
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static DateTimeOffset Now => DateTimeOffset.UtcNow;

    public static string RandomToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

    // ---------------- 账号 ----------------

    public SmsCodeSent SendSms(string? phoneNumber)
    {
        var phone = Phone(phoneNumber);
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        var expiresAt = Now + CodeLifetime;
        Locked(() => _codes[phone] = (code, expiresAt));
        logger.LogInformation("短信验证码 {Phone}: {Code}", PhoneNumbers.Mask(phone), code);
        return new SmsCodeSent(PhoneNumbers.Mask(phone), 60, expiresAt);
    }

    public LoginResult SmsLogin(SmsLoginRequest request)
    {
        var phone = Phone(request.PhoneNumber);
        CheckDevice(request.Device);
        return Locked(() =>
        {
            UseCode(phone, request.Code);
            if (!_users.TryGetValue(phone, out var user))
            {
                _users[phone] = user = new User(phone);
                logger.LogInformation("新用户 {Phone} 已注册", PhoneNumbers.Mask(phone));
            }
            return SignIn(user, request.Device);
        });
    }

    public LoginResult PasswordLogin(PasswordLoginRequest request)
    {
        var phone = Phone(request.PhoneNumber);
        CheckDevice(request.Device);
        return Locked(() => _users.TryGetValue(phone, out var user) && Passwords.Verify(request.Password, user.PasswordHash)
            ? SignIn(user, request.Device)
            : throw new ApiException(401, "login_failed", "手机号或密码错误。"));
    }

    public Caller Auth(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return Locked(() => header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && _tokens.TryGetValue(header[7..].Trim(), out var caller)
            ? caller
            : throw new ApiException(401, "unauthorized", "请先登录。"));
    }

    public void Logout(Caller caller) => Locked(() => _tokens.Remove(caller.Token));

    public AccountDto Account(Caller caller) =>
        new(caller.User.Id, caller.Device.Id, caller.User.DisplayName, PhoneNumbers.Mask(caller.User.Phone), caller.User.PasswordHash is not null);

    public void SetPassword(Caller caller, SetPasswordRequest request)
    {
        if (string.IsNullOrEmpty(request.Password))
        {
            throw new ApiException(400, "password_invalid", "请输入新密码。");
        }
        Locked(() =>
        {
            UseCode(caller.User.Phone, request.Code);
            caller.User.PasswordHash = Passwords.Hash(request.Password);
        });
    }

    private static string Phone(string? value) =>
        PhoneNumbers.TryNormalize(value, out var phone) ? phone : throw new ApiException(400, "phone_invalid", "手机号格式不正确。");

    private static void CheckDevice(DeviceInfo? device)
    {
        if (string.IsNullOrWhiteSpace(device?.MachineCode))
        {
            throw new ApiException(400, "device_invalid", "缺少设备信息。");
        }
    }

    private void UseCode(string phone, string? code)
    {
        if (!_codes.TryGetValue(phone, out var sent) || sent.ExpiresAt < Now || sent.Code != code?.Trim())
        {
            throw new ApiException(401, "sms_code_invalid", "验证码错误或已过期。");
        }
        _codes.Remove(phone);
    }

    private LoginResult SignIn(User user, DeviceInfo info)
    {
        var device = _devices.Find(item => item.UserId == user.Id && item.MachineCode == info.MachineCode);
        if (device is null)
        {
            _devices.Add(device = new Device(user.Id, info.MachineCode));
        }
        device.Name = info.Name ?? "";
        var token = RandomToken();
        _tokens[token] = new Caller(user, device, token);
        logger.LogInformation("{User} 在设备 {Device} 上登录", user.DisplayName, device.Name);
        return new LoginResult(token, user.Id, device.Id, user.DisplayName);
    }

    // ---------------- 共享 ----------------

    /// <summary>按设备 + IdentityHash（为空时用 StableIdentity）建立或更新共享；这次心跳报到的共享记为在线。</summary>
    public HeartbeatResult Heartbeat(Caller caller, HeartbeatRequest request) => Locked(() =>
    {
        caller.Device.PreferDirect = request.PreferDirect != false;
        foreach (var usb in request.Usb ?? [])
        {
            var key = string.IsNullOrEmpty(usb.IdentityHash) ? "s:" + usb.StableIdentity : "h:" + usb.IdentityHash;
            var share = _shares.Find(item => item.Device == caller.Device && item.Key == key);
            if (share is null)
            {
                _shares.Add(share = new Share(caller.User, caller.Device, key, NewShareCode(), usb));
                logger.LogInformation("新共享 {Code}：{Product} ({Vid}:{Pid})", share.Code, usb.Product, usb.Vid, usb.Pid);
            }
            share.Report = usb;
            share.LastSeen = Now;
        }
        Pulse();
        return new HeartbeatResult(Now);
    });

    public List<ShareDto> Shares(Caller caller) => Locked(() => _shares.Where(share => share.Owner == caller.User).Select(Dto).ToList());

    public ShareDto ChangeShare(Caller caller, Guid id, Action<Share> change) => Locked(() =>
    {
        var share = _shares.Find(item => item.Id == id) ?? throw ShareNotFound();
        change(share.Owner == caller.User ? share : throw Forbidden());
        return Dto(share);
    });

    public SharePreviewDto Resolve(string? shareCode) => Locked(() =>
    {
        var share = FindCode(shareCode);
        return new SharePreviewDto(share.Code, share.DisplayName, share.Report.Manufacturer, share.Report.Product,
            IsOnline(share), share.Enabled, share.PasswordHash is not null);
    });

    private Share FindCode(string? shareCode) =>
        _shares.Find(item => string.Equals(item.Code, shareCode?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? throw ShareNotFound();

    private string NewShareCode()
    {
        string code;
        do
        {
            code = RandomNumberGenerator.GetString(ShareCodeAlphabet, 8);
        }
        while (_shares.Exists(item => item.Code == code));
        return code;
    }

    private static bool IsOnline(Share share) => Now - share.LastSeen < OnlineWindow;

    private Session? Active(Share share) => _sessions.Values.FirstOrDefault(item => item.Share == share && item.IsActive);

    private ShareDto Dto(Share share) => new(share.Id, share.Code, share.DisplayName, share.Name is null,
        share.Report.Manufacturer, share.Report.Product, share.Report.Vid, share.Report.Pid,
        string.IsNullOrEmpty(share.Report.SerialNumber) ? "" : "****" + share.Report.SerialNumber[^Math.Min(4, share.Report.SerialNumber.Length)..],
        IsOnline(share), share.Enabled, share.PasswordHash is not null, Active(share)?.Id, share.LastSeen, share.Device.Id);

    // ---------------- 申请与会话 ----------------

    /// <summary>申请使用：给了共享密码且对上时直接 Fulfilled 并建立会话，否则等主人同意。</summary>
    public RequestDto Connect(Caller caller, ConnectRequest request)
    {
        if (request.Minutes is < 1 or > 24 * 60)
        {
            throw new ApiException(400, "minutes_invalid", "使用时长不正确。");
        }
        return Locked(() =>
        {
            var share = FindCode(request.ShareCode);
            if (!share.Enabled || !IsOnline(share))
            {
                throw share.Enabled ? new ApiException(409, "share_offline", "对方不在线。") : new ApiException(409, "share_disabled", "对方未开放共享。");
            }
            var usedPassword = share.PasswordHash is not null && !string.IsNullOrEmpty(request.Password);
            if (usedPassword && !Passwords.Verify(request.Password, share.PasswordHash))
            {
                throw new ApiException(403, "share_password_wrong", "共享密码不正确。");
            }
            var access = new AccessRequest(share, caller.User, request.Purpose ?? "", request.Minutes, usedPassword);
            if (usedPassword)
            {
                Fulfil(access);
            }
            _requests.Add(access);
            logger.LogInformation("{User} 申请使用 {Code}，状态 {State}", caller.User.DisplayName, share.Code, access.State);
            Pulse();
            return Dto(access);
        });
    }

    public List<RequestDto> Requests(Caller caller) => Locked(() => _requests
        .Where(item => item.Share.Owner == caller.User || item.Requester == caller.User)
        .OrderByDescending(item => item.CreatedAt).Select(Dto).ToList());

    /// <summary>approve、reject 由主人做，cancel 由申请人做；只处理还在等待的申请。</summary>
    public RequestDto Decide(Caller caller, Guid id, string decision, string? reason) => Locked(() =>
    {
        var request = _requests.Find(item => item.Id == id) ?? throw new ApiException(404, "request_not_found", "没有找到这条申请。");
        if ((decision == "cancel" ? request.Requester : request.Share.Owner) != caller.User)
        {
            throw Forbidden();
        }
        if (request.State != Pending)
        {
            throw new ApiException(409, "request_decided", "这条申请已经处理过了。");
        }
        request.Reason = reason ?? "";
        if (decision == "approve")
        {
            Fulfil(request);
        }
        else
        {
            request.State = decision == "reject" ? "Rejected" : "Cancelled";
            request.DecidedAt = Now;
        }
        logger.LogInformation("申请 {Id} 已处理：{State}", request.Id, request.State);
        Pulse();
        return Dto(request);
    });

    /// <summary>建立会话（到期 = 现在 + 申请的分钟数），并给共享所在的设备排上主机任务。</summary>
    private void Fulfil(AccessRequest request)
    {
        if (Active(request.Share) is not null)
        {
            throw new ApiException(409, "share_busy", "这把 USB 正在被别人使用。");
        }
        var session = new Session(request);
        _sessions[session.Id] = session;
        _relayTokens[session.HostToken] = (session, true);
        _relayTokens[session.ClientToken] = (session, false);
        request.State = "Fulfilled";
        request.DecidedAt = Now;
        request.Session = session;
        request.Share.Device.Work.Enqueue(session);
        logger.LogInformation("会话 {Session} 已预留，到期 {ExpiresAt}", session.Id, session.ExpiresAt);
    }

    public List<SessionDto> Sessions(Caller caller) => Locked(() => _sessions.Values
        .Where(item => item.Share.Owner == caller.User || item.Request.Requester == caller.User)
        .OrderByDescending(item => item.CreatedAt).Select(Dto).ToList());

    public SessionDto ReadSession(Caller caller, Guid id) => Locked(() => Dto(FindSession(caller, id)));

    public SessionDto Release(Caller caller, Guid id) => Locked(() =>
    {
        var session = FindSession(caller, id);
        End(session, SessionStates.Released, null);
        return Dto(session);
    });

    /// <summary>申请人的连接票据；主机的中转腿还没接入时答 host_relay_start_pending。</summary>
    public ConnectTicket Ticket(Caller caller, Guid id, string relayUrl) => Locked(() =>
    {
        var session = RequesterSession(caller, id);
        return session.Relay.HostJoined
            ? new ConnectTicket(Dto(session), new RelayTicket(relayUrl, session.ClientToken), session.Share.Report.BusId, Direct(session))
            : throw new ApiException(409, "host_relay_start_pending", "对方电脑正在准备，请稍候。");
    });

    public SessionDto Confirm(Caller caller, Guid id, ConfirmRequest request) => Locked(() =>
    {
        var session = RequesterSession(caller, id);
        session.State = SessionStates.InUse;
        session.ConnectedAt ??= Now;
        logger.LogInformation("会话 {Session} 使用中，通路 {Path}", session.Id, request.Path ?? (request.Direct == true ? "Direct" : "Relay"));
        Pulse();
        return Dto(session);
    });

    public void PutCandidates(Caller caller, Guid id, DirectCandidates candidates) => Locked(() =>
    {
        var session = FindSession(caller, id);
        if (HostSide(caller, session))
        {
            session.HostCandidates = candidates;
        }
        else
        {
            session.ClientCandidates = candidates;
        }
        Pulse();
    });

    /// <summary>等另一方（主机或客户端）的直连候选，最多 wait 秒。</summary>
    public Task<DirectCandidates?> WaitCandidatesAsync(Caller caller, Guid id, int wait, CancellationToken cancellationToken)
    {
        var (session, host) = Locked(() =>
        {
            var session = FindSession(caller, id);
            return (session, HostSide(caller, session));
        });
        return WaitForAsync(() => host ? session.ClientCandidates : session.HostCandidates, wait, cancellationToken);
    }

    public void Sweep() => Locked(() =>
    {
        foreach (var session in _sessions.Values.Where(item => item.IsActive && item.ExpiresAt <= Now).ToList())
        {
            End(session, SessionStates.Expired, null);
        }
    });

    public void CloseAll() => Locked(() =>
    {
        foreach (var session in _sessions.Values)
        {
            session.Relay.Close();
        }
    });

    private Session FindSession(Caller caller, Guid id)
    {
        var session = _sessions.GetValueOrDefault(id) ?? throw new ApiException(404, "session_not_found", "没有找到这个会话。");
        return session.Share.Owner == caller.User || session.Request.Requester == caller.User ? session : throw Forbidden();
    }

    private Session RequesterSession(Caller caller, Guid id)
    {
        var session = FindSession(caller, id);
        return session.Request.Requester != caller.User ? throw Forbidden()
            : session.IsActive ? session : throw new ApiException(409, "session_ended", "会话已结束。");
    }

    private static bool HostSide(Caller caller, Session session) =>
        caller.Device == session.Share.Device || (caller.User == session.Request.Requester ? false : throw Forbidden());

    private void End(Session session, string state, string? resultCode)
    {
        if (!session.IsActive)
        {
            return;
        }
        session.State = state;
        session.ReleasedAt = Now;
        session.ResultCode ??= resultCode;
        session.Relay.Close();
        logger.LogInformation("会话 {Session} 结束：{State} {Code}", session.Id, state, resultCode ?? "");
        Pulse();
    }

    /// <summary>主机最近一次心跳说不要直连时，主机任务和申请人的票据都不带直连。</summary>
    private DirectTicket? Direct(Session session) => session.Share.Device.PreferDirect ? new(stunHost, stunPort, session.KeyBase64) : null;

    private static RequestDto Dto(AccessRequest request) => new(request.Id, request.Share.Id, request.Share.DisplayName,
        request.Share.Owner.Id, request.Requester.Id, request.Requester.DisplayName, request.Session?.Id, request.Purpose,
        request.Minutes, request.UsedPassword, request.State, request.Reason, request.CreatedAt, request.DecidedAt);

    private static SessionDto Dto(Session session) => new(session.Id, session.Request.Id, session.Share.Id, session.Share.DisplayName,
        session.Share.Owner.Id, session.Request.Requester.Id, session.Request.Purpose, session.State, session.CreatedAt,
        session.ExpiresAt, session.ConnectedAt, session.ReleasedAt, session.ResultCode);

    // ---------------- 主机 ----------------

    /// <summary>这台设备的下一件主机任务；CollectOpening 在还没有这个 VID:PID 的开启样本时为 true。</summary>
    public Task<HostWork?> WaitWorkAsync(Caller caller, int wait, string relayUrl, CancellationToken cancellationToken) =>
        WaitForAsync(() =>
        {
            while (caller.Device.Work.TryDequeue(out var session))
            {
                if (session.State == SessionStates.Reserved)
                {
                    return new HostWork(session.Id, session.Share.Report.BusId, new RelayTicket(relayUrl, session.HostToken),
                        session.ExpiresAt, Direct(session), !_samples.ContainsKey(session.Share.OpeningKey));
                }
            }
            return null;
        }, wait, cancellationToken);

    /// <summary>主机的结果：可重试的失败且会话仍是 Reserved 时重新排队；否则成功记 Released、失败记 Faulted。</summary>
    public void WorkResult(Caller caller, Guid id, HostWorkResult result) => Locked(() =>
    {
        var session = HostSession(caller, id);
        var code = string.IsNullOrEmpty(result.Code) ? null : result.Code;
        logger.LogInformation("主机报告会话 {Session}：成功={Succeeded} 可重试={Retryable} {Code}", id, result.Succeeded, result.Retryable, code ?? "");
        if (!result.Succeeded && result.Retryable && session.State == SessionStates.Reserved)
        {
            caller.Device.Work.Enqueue(session);
            Pulse();
            return;
        }
        End(session, result.Succeeded ? SessionStates.Released : SessionStates.Faulted, code);
        session.ResultCode ??= code;
    });

    public void AddSample(Caller caller, UsbOpeningSample sample) => Locked(() =>
    {
        var session = HostSession(caller, sample.SessionId);
        _samples[session.Share.OpeningKey] = sample;
        logger.LogInformation("收到 {Key} 的开启样本，{Count} 次交换", session.Share.OpeningKey, sample.Exchanges?.Count ?? 0);
    });

    private Session HostSession(Caller caller, Guid id)
    {
        var session = _sessions.GetValueOrDefault(id) ?? throw new ApiException(404, "session_not_found", "没有找到这个会话。");
        return session.Share.Device == caller.Device ? session : throw Forbidden();
    }

    /// <summary>中转的一条腿出示票据：返回这条腿所属的中转和角色，或者拒绝的原因。主机腿接入后会话进入 Connecting。</summary>
    public (RelayPair? Relay, bool Host, ApiError? Error) JoinRelay(string? token) => Locked<(RelayPair?, bool, ApiError?)>(() =>
    {
        if (token is null || !_relayTokens.TryGetValue(token, out var entry))
        {
            return (null, false, new ApiError("relay_token_invalid", "中转票据无效。"));
        }
        var (session, host) = entry;
        if (!session.IsActive || session.Relay.IsClosed)
        {
            return (null, host, new ApiError("relay_session_ended", "会话已结束。"));
        }
        if (host ? session.Relay.HostJoined : session.Relay.ClientJoined)
        {
            return (null, host, new ApiError("relay_token_invalid", "这张中转票据已经用过了。"));
        }
        if (host)
        {
            session.Relay.HostJoined = true;
            session.State = session.State == SessionStates.Reserved ? SessionStates.Connecting : session.State;
        }
        else
        {
            session.Relay.ClientJoined = true;
        }
        logger.LogInformation("会话 {Session} 的{Role}中转腿已接入", session.Id, host ? "主机" : "客户端");
        Pulse();
        return (session.Relay, host, null);
    });

    // ---------------- 锁与长轮询 ----------------

    private T Locked<T>(Func<T> action)
    {
        lock (_gate)
        {
            return action();
        }
    }

    private void Locked(Action action)
    {
        lock (_gate)
        {
            action();
        }
    }

    private async Task<T?> WaitForAsync<T>(Func<T?> probe, int seconds, CancellationToken cancellationToken) where T : class
    {
        var deadline = Now.AddSeconds(Math.Clamp(seconds, 0, 60));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stopping);
        while (true)
        {
            var (found, changed) = Locked(() => (probe(), _changed.Task));
            var left = deadline - Now;
            if (found is not null || left <= TimeSpan.Zero || stopping.IsCancellationRequested)
            {
                return found;
            }
            await Task.WhenAny(changed, Task.Delay(left, linked.Token));
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    private void Pulse()
    {
        _changed.TrySetResult();
        _changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private static ApiException ShareNotFound() => new(404, "share_not_found", "没有找到这个共享码。");

    private static ApiException Forbidden() => new(403, "forbidden", "无权进行这个操作。");
}
