using ValriVo.Contracts;
using ValriVo.Web.Remote;

namespace ValriVo.Web.Host;

/// <summary>主机这一侧用这台电脑自己的账号调服务：心跳、等主机任务、报结果、传开头样本。</summary>
public sealed class HostServerClient(RemoteAccountService remote)
{
    private const int WorkWaitSeconds = 20;

    public bool SignedIn => remote.DeviceAccount is not null;

    private RemoteAccount Account =>
        remote.DeviceAccount ?? throw new RemoteServiceException(StatusCodes.Status401Unauthorized, "not_signed_in", "这台电脑还没有登录。");

    public Task<HeartbeatResult> HeartbeatAsync(HeartbeatRequest request, CancellationToken cancellationToken) =>
        remote.SendAsync<HeartbeatResult>(Account, HttpMethod.Post, "api/host/heartbeat", request, cancellationToken);

    /// <summary>长轮询：服务最多等 <see cref="WorkWaitSeconds"/> 秒，没有任务时返回 null。</summary>
    public Task<HostWork?> WaitForWorkAsync(CancellationToken cancellationToken) =>
        remote.SendOptionalAsync<HostWork>(Account, HttpMethod.Get, $"api/host/work?wait={WorkWaitSeconds}",
            timeout: TimeSpan.FromSeconds(WorkWaitSeconds + 15), cancellationToken: cancellationToken);

    public Task ReportAsync(Guid sessionId, HostWorkResult result, CancellationToken cancellationToken) =>
        remote.SendOptionalAsync<object>(Account, HttpMethod.Post, $"api/host/work/{sessionId:D}/result", result,
            cancellationToken: cancellationToken);

    public Task UploadSampleAsync(UsbOpeningSample sample, CancellationToken cancellationToken) =>
        remote.SendOptionalAsync<object>(Account, HttpMethod.Post, "api/host/samples", sample,
            cancellationToken: cancellationToken);
}
