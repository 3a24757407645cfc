/*
 * Maps the browser-facing /api/auth endpoints. Sign-in is forwarded to the remote service through
 * RemoteAccountService, and the browser is identified afterwards by an HttpOnly cookie holding the
 * account key. The login endpoints check the phone number locally, send an anonymous request that
 * carries this machine's DeviceInfo, then call SignIn and set the cookie. Logout and /me find the
 * account from that cookie. Run turns handler results into 200 replies and maps the two service
 * exception types to JSON errors.
 */
using System.Runtime.InteropServices;
using ValriVo.Contracts;

namespace ValriVo.Web.Remote;

/// <summary>登录、退出和“现在是谁”。</summary>
public static class RemoteEndpoints
{
    /// <summary>
    /// The cookie holds RemoteAccount.Key; in SingleUser mode its value does not matter, because
    /// Find ignores it.
    /// </summary>
    private const string KeyCookie = "ValriVoAccount";

    public sealed record SmsLoginInput(string PhoneNumber, string Code);
    public sealed record PasswordLoginInput(string PhoneNumber, string Password);

    public static IEndpointRouteBuilder MapRemoteAccountEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/auth");
        // Phone is called inside the lambda given to Run, so an invalid number becomes a 400
        // phone_invalid reply instead of an unhandled exception; the same holds for the login
        // endpoints below.
        group.MapPost("/sms-code", (SmsCodeRequest input, RemoteAccountService remote, CancellationToken ct) => Run(async () =>
        {
            var sent = await remote.SendAnonymousAsync<SmsCodeSent>("api/auth/sms-code", new SmsCodeRequest(Phone(input.PhoneNumber)), ct);
            return new { maskedPhoneNumber = sent.MaskedPhoneNumber, resendAfterSeconds = sent.ResendAfterSeconds };
        }));
        group.MapPost("/sms-login", (SmsLoginInput input, HttpContext context, RemoteAccountService remote, DeviceStateStore store, CancellationToken ct) =>
            Run(() => SignInAsync(context, remote, "api/auth/sms-login",
                new SmsLoginRequest(Phone(input.PhoneNumber), input.Code?.Trim() ?? string.Empty, Device(store)), ct)));
        group.MapPost("/password-login", (PasswordLoginInput input, HttpContext context, RemoteAccountService remote, DeviceStateStore store, CancellationToken ct) =>
            Run(() => SignInAsync(context, remote, "api/auth/password-login",
                new PasswordLoginRequest(Phone(input.PhoneNumber), input.Password ?? string.Empty, Device(store)), ct)));
        // This is not wrapped in Run, because SignOutAsync already handles service errors. The
        // cookie is deleted and signedIn false is returned even when no account matched.
        group.MapPost("/logout", async (HttpContext context, RemoteAccountService remote, CancellationToken ct) =>
        {
            if (remote.Find(ReadKey(context)) is { } account)
            {
                await remote.SignOutAsync(account, ct);
            }

            context.Response.Cookies.Delete(KeyCookie);
            return Results.Ok(new { signedIn = false });
        });
        // Only the local account list is checked; the service is not asked whether the token is
        // still valid.
        group.MapGet("/me", (HttpContext context, RemoteAccountService remote) => remote.Find(ReadKey(context)) is { } account
            ? Results.Ok(new { signedIn = true, displayName = account.Login.DisplayName })
            : Results.Ok(new { signedIn = false, displayName = (string?)null }));
        return app;
    }

    public static string? ReadKey(HttpContext context) => context.Request.Cookies[KeyCookie];

    /// <summary>
    /// Only the two service exception types are turned into replies; any other exception passes
    /// through.
    /// </summary>
    public static async Task<IResult> Run<T>(Func<Task<T>> action)
    {
        try
        {
            return Results.Ok(await action());
        }
        catch (RemoteServiceException exception)
        {
            return Results.Json(new { code = exception.Code, message = exception.Message }, statusCode: exception.StatusCode);
        }
        catch (HttpRequestException)
        {
            return Results.Json(new { code = "service_unreachable", message = "连不上无界CA服务，请检查网络后再试。" },
                statusCode: StatusCodes.Status502BadGateway);
        }
    }

    /// <summary>
    /// The cookie is set only after the service has accepted the login. It has no expiry, so it
    /// lasts for the browser session. HttpOnly keeps it away from page scripts, and IsEssential
    /// lets it be set even without cookie consent.
    /// </summary>
    private static async Task<object> SignInAsync(HttpContext context, RemoteAccountService remote, string path, object request, CancellationToken ct)
    {
        var account = remote.SignIn(await remote.SendAnonymousAsync<LoginResult>(path, request, ct));
        context.Response.Cookies.Append(KeyCookie, account.Key,
            new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict, IsEssential = true });
        return new { signedIn = true, displayName = account.Login.DisplayName };
    }

    /// <summary>手机号不对就不去打扰服务。</summary>
    private static string Phone(string? value) => PhoneNumbers.TryNormalize(value, out var normalized)
        ? normalized
        : throw new RemoteServiceException(StatusCodes.Status400BadRequest, "phone_invalid", "手机号格式不对，请重新输入。");

    /// <summary>
    /// Every login sends the stored machine code together with the computer name and a description
    /// of the operating system.
    /// </summary>
    private static DeviceInfo Device(DeviceStateStore store) =>
        new(store.Current.MachineCode, Environment.MachineName, RuntimeInformation.OSDescription);
}
