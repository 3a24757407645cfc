/*
 * A background loop runs every 20 seconds. While a device login for this server exists, it fetches
 * the account's requests and logs a warning for each newly seen request that is waiting for this
 * user's own approval. Accounts signed in from browsers are not watched. Service errors are logged
 * at debug level and retried in the next round.
 */
using ValriVo.Contracts;

namespace ValriVo.Web.Remote;

/// <summary>这台电脑登录着的时候，隔一会儿看一次有没有新的使用申请在等本人同意，每条只记一次日志。</summary>
public sealed class RequestWatcher(RemoteAccountService remote, ILogger<RequestWatcher> logger, TimeProvider time) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Ids already logged. It is touched only inside the sequential loop below, and it is trimmed
    /// each round to the ids that are still waiting.
    /// </summary>
    private readonly HashSet<Guid> _seen = [];

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (true)
        {
            if (remote.DeviceAccount is { } account)
            {
                try
                {
                    // An empty reply makes SendAsync throw a 502 RemoteServiceException, which the
                    // catch below handles like any other service error.
                    var waiting = (await remote.SendAsync<List<RequestDto>>(account, HttpMethod.Get, "api/requests", null, stoppingToken))
                        .Where(item => item.State == "PendingOwnerApproval" && item.OwnerUserId == account.Login.UserId)
                        .ToList();
                    // Add returns false for ids already present, so each request is logged once.
                    // For example, round one has {A,B} waiting and logs both; round two has {B,C}
                    // and logs only C.
                    foreach (var item in waiting.Where(item => _seen.Add(item.Id)))
                    {
                        logger.LogWarning("收到新的使用申请：{ShareName}，申请人 {RequesterName}，用途 {Purpose}，{Minutes} 分钟，请在无界CA里同意或拒绝。",
                            item.ShareName, item.RequesterName, item.Purpose, item.Minutes);
                    }

                    // 已经处理掉的申请不会再回到等待状态，不用再记着。
                    _seen.IntersectWith(waiting.Select(item => item.Id));
                }
                catch (Exception exception) when (exception is RemoteServiceException or HttpRequestException)
                {
                    logger.LogDebug("查看使用申请没有完成：{Message}", exception.Message);
                }
            }

            // Using the injected TimeProvider lets tests move time forward. Cancellation throws
            // out of this wait or out of SendAsync; that is the only way the loop ends.
            await Task.Delay(Interval, time, stoppingToken);
        }
    }
}
