/*
 * Hosts the remote service inside the test process on a free port with STUN on port 0, and feeds
 * every formatted log message into a queue. Sign-in follows the service's SMS flow: request a
 * code, find it in the captured log by the masked phone number, then post it with a DeviceInfo to
 * the login endpoint. BaseUrl is only valid after InitializeAsync, and one instance serves every
 * test in a collection.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ValriVo.Contracts;
using ValriVo.RemoteService;

namespace ValriVo.Tests.Support;

/// <summary>
/// Lets tests share one RemoteServiceFixture through this collection name.
/// </summary>
[CollectionDefinition(Name)]
public sealed class RemoteServiceCollection : ICollectionFixture<RemoteServiceFixture>
{
    public const string Name = "RemoteService";
}

/// <summary>在测试进程里启动服务替身（空闲端口、STUN 端口 0、临时更新目录），并从它的日志里读短信验证码。</summary>
public sealed class RemoteServiceFixture : IAsyncLifetime
{
    /// <summary>
    /// Concurrent because log calls can arrive from request threads while a test reads. It keeps
    /// every message for the life of the fixture.
    /// </summary>
    private readonly ConcurrentQueue<string> _log = new();
    private WebApplication? _app;

    public Uri BaseUrl { get; private set; } = null!;

    /// <summary>
    /// Created when the fixture is constructed and deleted in DisposeAsync, even if the app was
    /// never built.
    /// </summary>
    public string UpdatesFolder { get; } = Directory.CreateTempSubdirectory("valrivo-updates-").FullName;

    public async Task InitializeAsync()
    {
        // Information level is needed for the SMS code line to reach the capture.
        _app = RemoteServiceApp.Build(["--urls", "http://127.0.0.1:0", "--Stun:Port", "0", "--Updates:Folder", UpdatesFolder,
            "--Logging:LogLevel:Default", "Information"]);
        // Registered before StartAsync, so messages logged while handling test requests are
        // captured.
        _app.Services.GetRequiredService<ILoggerFactory>().AddProvider(new CaptureProvider(_log));
        await _app.StartAsync();
        // Read after start so the actual port chosen for port 0 is used.
        BaseUrl = new Uri(_app.Urls.First().TrimEnd('/') + "/");
    }

    public async Task DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
        Directory.Delete(UpdatesFolder, true);
    }

    /// <summary>HttpClient 指向替身；给了 token 就带上 Bearer。</summary>
    public HttpClient CreateClient(string? token = null)
    {
        var client = new HttpClient { BaseAddress = BaseUrl };
        if (token is not null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        return client;
    }

    /// <summary>最近一次写进日志的验证码（按打码后的手机号找；各测试的手机号末四位应不同）。</summary>
    public string? LoggedSmsCode(string phoneNumber)
    {
        // The prefix uses the masked form, so two numbers with the same mask would match each
        // other's lines. LastOrDefault picks the newest code, and the rest of the line after the
        // prefix is returned as the code.
        var prefix = $"短信验证码 {PhoneNumbers.Mask(Normalize(phoneNumber))}: ";
        return _log.LastOrDefault(line => line.StartsWith(prefix, StringComparison.Ordinal))?[prefix.Length..];
    }

    /// <summary>请替身发一条验证码，再从日志里读出来。</summary>
    public async Task<string> SmsCodeAsync(string phoneNumber)
    {
        using var client = CreateClient();
        var response = await client.PostAsJsonAsync("api/auth/sms-code", new SmsCodeRequest(phoneNumber));
        response.EnsureSuccessStatusCode();
        return LoggedSmsCode(phoneNumber) ?? throw new InvalidOperationException("替身的日志里没有验证码。");
    }

    public async Task<LoginResult> SignInAsync(string phoneNumber, string machineCode)
    {
        // Each sign-in asks for a fresh code; the device name is built from the machine code and
        // the platform is sent as Linux.
        var code = await SmsCodeAsync(phoneNumber);
        using var client = CreateClient();
        var response = await client.PostAsJsonAsync("api/auth/sms-login",
            new SmsLoginRequest(phoneNumber, code, new DeviceInfo(machineCode, "测试电脑 " + machineCode, "Linux")));
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<LoginResult>())!;
    }

    /// <summary>
    /// An input that cannot be normalized is masked as given, so a prefix can still be built.
    /// </summary>
    private static string Normalize(string phoneNumber) =>
        PhoneNumbers.TryNormalize(phoneNumber, out var normalized) ? normalized : phoneNumber;

    /// <summary>
    /// One object is both the provider and the logger for every category. It enables all levels,
    /// ignores scopes, and keeps only the formatter's text.
    /// </summary>
    private sealed class CaptureProvider(ConcurrentQueue<string> log) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            log.Enqueue(formatter(state, exception));

        public void Dispose()
        {
        }
    }
}
