/*
 * Keeps the signed-in accounts and makes every HTTP call to the remote service on their behalf.
 * With SingleUser the one login is saved through DeviceStateStore, and every caller gets that
 * device account whatever key it sends. Otherwise each SignIn creates a random key that lives only
 * in this instance's in-memory dictionary. All send methods go through SendCoreAsync, which adds
 * the bearer token, writes the body as web-style JSON and applies a per-request deadline. It turns
 * a non-success status into RemoteServiceException and its own deadline into HttpRequestException.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using ValriVo.Contracts;

namespace ValriVo.Web.Remote;

public sealed class RemoteServiceOptions
{
    /// <summary>
    /// DeviceAccount compares this with the URL saved in the login, so a login saved for a
    /// different server is ignored rather than sent to this one.
    /// </summary>
    public required Uri ServerBaseUrl { get; init; }

    /// <summary>桌面程序只服务这台电脑上的一个人：登录记在本机，重启后还在。</summary>
    public bool SingleUser { get; init; }
}

/// <summary>一个已登录的账号；<see cref="Key"/> 是浏览器手里的钥匙。</summary>
public sealed record RemoteAccount(string Key, SavedLogin Login);

/// <summary>
/// StatusCode and Code are passed on to the browser as they are: RemoteEndpoints.Run replies with
/// this status and a JSON body holding code and message.
/// </summary>
public sealed class RemoteServiceException(int statusCode, string code, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
    public string Code { get; } = code;
}

/// <summary>带着账号的令牌去调无界CA服务，把服务的错误变成 <see cref="RemoteServiceException"/>。</summary>
public sealed class RemoteAccountService(RemoteServiceOptions options, DeviceStateStore store, ILogger<RemoteAccountService> logger)
{
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    private const string DeviceKey = "device";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The client's own timeout is turned off so the linked deadline in SendCoreAsync is the only
    /// limit; otherwise a longer timeout passed to SendOptionalAsync would still be cut off by the
    /// client's default of 100 seconds.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = options.ServerBaseUrl, Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Key to account for browser sign-ins when not SingleUser; entries are removed only by
    /// SignOutAsync, and keys match by exact ordinal comparison.
    /// </summary>
    private readonly ConcurrentDictionary<string, RemoteAccount> _browsers = new(StringComparer.Ordinal);

    /// <summary>这台电脑自己登录的账号，存在本机，重启后还在。</summary>
    public RemoteAccount? DeviceAccount =>
        store.Current.Login is { } login && login.ServerBaseUrl == options.ServerBaseUrl ? new RemoteAccount(DeviceKey, login) : null;

    /// <summary>
    /// In SingleUser mode the key is ignored. Otherwise a null or unknown key gives null, which
    /// callers treat as not signed in.
    /// </summary>
    public RemoteAccount? Find(string? key) =>
        options.SingleUser ? DeviceAccount : key is not null && _browsers.TryGetValue(key, out var account) ? account : null;

    public RemoteAccount SignIn(LoginResult result)
    {
        var login = new SavedLogin(result.Token, result.UserId, result.DeviceId, result.DisplayName, options.ServerBaseUrl);
        if (options.SingleUser)
        {
            // This overwrites any earlier login on this machine; the returned key is the fixed
            // "device" value, which Find does not read in this mode.
            store.SaveLogin(login);
            logger.LogInformation("这台电脑已登录 User={UserId}", result.UserId);
            return new RemoteAccount(DeviceKey, login);
        }

        // 24 random bytes become a 48-character uppercase hex string, which is sent to the browser
        // as its cookie value.
        var account = new RemoteAccount(Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), login);
        _browsers[account.Key] = account;
        return account;
    }

    public async Task SignOutAsync(RemoteAccount account, CancellationToken cancellationToken)
    {
        // The local sign-out happens before the service is told, so the account is gone even if
        // that call fails. In SingleUser mode the saved login is cleared no matter which account
        // was passed in.
        if (options.SingleUser)
        {
            store.SaveLogin(null);
        }
        else
        {
            _browsers.TryRemove(account.Key, out _);
        }

        try
        {
            // Sending an empty object still gives the request a JSON body of {}. Rejections and
            // unreachable-service errors are only logged, but cancellation of cancellationToken
            // still propagates.
            await SendOptionalAsync<object>(account, HttpMethod.Post, "api/auth/logout", new { }, cancellationToken: cancellationToken);
        }
        catch (Exception exception) when (exception is RemoteServiceException or HttpRequestException)
        {
            logger.LogInformation("通知服务退出登录没有完成：{Message}", exception.Message);
        }
    }

    /// <summary>
    /// A null result, meaning a 204 reply, a blank body or a JSON null, becomes a 502 with code
    /// empty_response. Callers can therefore rely on a value.
    /// </summary>
    public async Task<T> SendAsync<T>(RemoteAccount account, HttpMethod method, string path, object? body, CancellationToken cancellationToken) =>
        await SendOptionalAsync<T>(account, method, path, body, null, cancellationToken)
        ?? throw new RemoteServiceException(StatusCodes.Status502BadGateway, "empty_response", "服务没有返回内容，请稍后再试。");

    /// <summary>
    /// Unlike SendAsync, this returns default for an empty reply, and it lets the caller replace
    /// RequestTimeout for this one call.
    /// </summary>
    public Task<T?> SendOptionalAsync<T>(RemoteAccount account, HttpMethod method, string path, object? body = null,
        TimeSpan? timeout = null, CancellationToken cancellationToken = default) =>
        SendCoreAsync<T>(account.Login.Token, method, path, body, timeout, cancellationToken);

    /// <summary>登录之前的调用（发验证码、登录）不带令牌。</summary>
    public async Task<T> SendAnonymousAsync<T>(string path, object body, CancellationToken cancellationToken) =>
        await SendCoreAsync<T>(null, HttpMethod.Post, path, body, null, cancellationToken)
        ?? throw new RemoteServiceException(StatusCodes.Status502BadGateway, "empty_response", "服务没有返回内容，请稍后再试。");

    private async Task<T?> SendCoreAsync<T>(string? token, HttpMethod method, string path, object? body, TimeSpan? timeout,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        if (body is not null)
        {
            // Using the runtime type serializes every property of anonymous objects and records.
            // The web defaults write the names in camelCase.
            request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        }

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The deadline covers both sending the request and reading the body, because
        // ReadAsStringAsync also uses deadline.Token.
        deadline.CancelAfter(timeout ?? RequestTimeout);
        try
        {
            using var response = await _http.SendAsync(request, deadline.Token);
            var text = await response.Content.ReadAsStringAsync(deadline.Token);
            if (!response.IsSuccessStatusCode)
            {
                // The error body is read leniently. For example, a 503 that returns an HTML page
                // keeps status 503 but gets code remote_error and the general message.
                var error = TryRead<ApiError>(text);
                throw new RemoteServiceException((int)response.StatusCode, error?.Code ?? "remote_error",
                    error?.Message ?? "服务暂时不可用，请稍后再试。");
            }

            // A success body that is not valid JSON for T throws JsonException unchanged; it is
            // not wrapped.
            return response.StatusCode == HttpStatusCode.NoContent || string.IsNullOrWhiteSpace(text)
                ? default
                : JsonSerializer.Deserialize<T>(text, Json);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // This runs only when the caller did not cancel, so the deadline fired. Run in
            // RemoteEndpoints reports this as 502 service_unreachable, while a cancellation by the
            // caller propagates as it is.
            throw new HttpRequestException("服务没有及时回应。");
        }
    }

    /// <summary>
    /// Returns default for blank or non-JSON text instead of throwing, so a body that cannot be
    /// read never hides the status code.
    /// </summary>
    private static T? TryRead<T>(string text)
    {
        try
        {
            return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, Json);
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
