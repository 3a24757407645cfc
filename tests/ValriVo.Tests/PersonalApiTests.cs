using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ValriVo.Contracts;
using ValriVo.Tests.Support;

namespace ValriVo.Tests;

/// <summary>登录、我的共享、账号、用别人的 USB、会话、广告：经由服务器模式的 Desktop.Web 和服务替身。</summary>
[Collection(RemoteServiceCollection.Name)]
public class PersonalApiTests(RemoteServiceFixture service)
{
    /// <summary>
    /// Requests a code and then logs in with it; the returned client is the one that holds the
    /// signed-in state.
    /// </summary>
    private async Task<HttpClient> SignInAsync(DesktopWebProcess app, string phone)
    {
        var browser = app.CreateClient();
        (await browser.PostAsJsonAsync("api/auth/sms-code", new { phoneNumber = phone })).EnsureSuccessStatusCode();
        var login = await browser.PostAsJsonAsync("api/auth/sms-login", new { phoneNumber = phone, code = service.LoggedSmsCode(phone) });
        login.EnsureSuccessStatusCode();
        return browser;
    }

    /// <summary>主机那台电脑报一次心跳，返回它上报的设备变成的共享。</summary>
    private async Task<JsonElement> ShareFromHeartbeatAsync(HttpClient owner, string phone, string serial)
    {
        // The heartbeat is sent by a separate client signed in straight to the service, which is
        // why the share is reported as not on this computer.
        var host = await service.SignInAsync(phone, "HOST-" + serial);
        using var hostClient = service.CreateClient(host.Token);
        (await hostClient.PostAsJsonAsync("api/host/heartbeat", new HeartbeatRequest("1.0.0", false,
            [new UsbReport("1-1", $@"USB\VID_096E&PID_0703\{serial}", "096E", "0703", serial, "Feitian", "证书锁", "HASH" + serial, "StandardUsbSerial")]))).EnsureSuccessStatusCode();
        // The overview is read through the program, not from the service, so its shaping of the
        // data is tested too.
        var overview = await owner.GetFromJsonAsync<JsonElement>("api/personal/overview");
        // The overview only shows a masked serial, so the share is matched by its last two
        // characters, for example "AA" for "TK1002AA"; Single fails if none or several match.
        return overview.GetProperty("items").EnumerateArray().Single(item => item.GetProperty("serialNumberMasked").GetString()!.EndsWith(serial[^2..]));
    }

    private static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        // The body becomes the failure message, so an error code from the program shows up in the
        // test output.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task Sign_in_with_the_sms_code_and_out_and_refuse_a_bad_phone_number()
    {
        await using var app = await DesktopWebProcess.StartAsync(service.BaseUrl);
        using var browser = await SignInAsync(app, "13800001001");

        var me = await browser.GetFromJsonAsync<JsonElement>("api/auth/me");
        var bad = await browser.PostAsJsonAsync("api/auth/sms-code", new { phoneNumber = "12345" });
        (await browser.PostAsync("api/auth/logout", null)).EnsureSuccessStatusCode();

        Assert.True(me.GetProperty("signedIn").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Equal("phone_invalid", (await bad.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
        Assert.Null(service.LoggedSmsCode("12345"));
        // After logout, the same client gets 401 from a personal endpoint.
        Assert.Equal(HttpStatusCode.Unauthorized, (await browser.GetAsync("api/personal/overview")).StatusCode);
    }

    [Fact]
    public async Task My_shares_and_account_change_through_the_program()
    {
        await using var app = await DesktopWebProcess.StartAsync(service.BaseUrl);
        using var owner = await SignInAsync(app, "13800001002");
        var share = await ShareFromHeartbeatAsync(owner, "13800001002", "TK1002AA");
        var id = share.GetProperty("id").GetGuid();

        var off = await Json(await owner.PutAsJsonAsync($"api/personal/shares/{id}/sharing", new { shareEnabled = false }));
        // The share password and name are sent with extra spaces; the name check below shows that
        // surrounding spaces are trimmed.
        var locked = await Json(await owner.PutAsJsonAsync($"api/personal/shares/{id}/password", new { password = "  8888 " }));
        var named = await Json(await owner.PutAsJsonAsync($"api/personal/shares/{id}/name", new { displayName = " 财务的锁 " }));
        (await owner.PostAsync("api/personal/account/password-code", null)).EnsureSuccessStatusCode();
        await Json(await owner.PutAsJsonAsync("api/personal/account/password", new { password = "s3cret!", code = service.LoggedSmsCode("13800001002") }));
        var account = await owner.GetFromJsonAsync<JsonElement>("api/personal/account");
        // A fresh client with no sign-in proves the new password works on its own.
        using var again = app.CreateClient();
        var passwordLogin = await again.PostAsJsonAsync("api/auth/password-login", new { phoneNumber = "13800001002", password = "s3cret!" });

        Assert.True(share.GetProperty("isOnline").GetBoolean());
        Assert.False(share.GetProperty("onThisComputer").GetBoolean());
        Assert.False(off.GetProperty("shareEnabled").GetBoolean());
        Assert.True(locked.GetProperty("hasPassword").GetBoolean());
        Assert.Equal("财务的锁", named.GetProperty("displayName").GetString());
        Assert.True(account.GetProperty("hasPassword").GetBoolean());
        // The phone number comes back masked: country code and first three digits, four stars,
        // then the last four digits.
        Assert.Equal("+86138****1002", account.GetProperty("phoneNumber").GetString());
        Assert.Equal(HttpStatusCode.OK, passwordLogin.StatusCode);
    }

    [Fact]
    public async Task Use_someone_elses_usb_from_share_code_to_released_session()
    {
        await using var app = await DesktopWebProcess.StartAsync(service.BaseUrl);
        using var owner = await SignInAsync(app, "13800001003");
        using var requester = await SignInAsync(app, "13800001004");
        var share = await ShareFromHeartbeatAsync(owner, "13800001003", "TK1003BB");
        var code = share.GetProperty("shareCode").GetString();
        // The share gets a password, so resolve and connect have something to check against.
        await Json(await owner.PutAsJsonAsync($"api/personal/shares/{share.GetProperty("id").GetGuid()}/password", new { password = "1234" }));

        var preview = await Json(await requester.PostAsJsonAsync("api/personal/resolve", new { shareCode = code }));
        // An unknown share code is answered with the share_not_found error code.
        var unknown = await requester.PostAsJsonAsync("api/personal/resolve", new { shareCode = "NOSUCH99" });
        // A wrong password is refused with share_password_wrong.
        var wrong = await requester.PostAsJsonAsync("api/personal/connect", new { shareCode = code, password = "0000", purpose = "报税", minutes = 30 });
        // Leaving the password out is accepted, and the request then waits for the owner's
        // approval.
        var asked = await Json(await requester.PostAsJsonAsync("api/personal/connect", new { shareCode = code, purpose = "报税", minutes = 30 }));
        var incoming = (await owner.GetFromJsonAsync<JsonElement>("api/personal/requests")).GetProperty("incoming").EnumerateArray().Single();
        // Approving with an empty reason turns the request into a session; its id is used for the
        // release.
        var approved = await Json(await owner.PostAsJsonAsync($"api/personal/requests/{incoming.GetProperty("id").GetGuid()}/approve", new { reason = "" }));
        var sessions = await requester.GetFromJsonAsync<JsonElement>("api/personal/sessions");
        var released = await Json(await requester.PostAsync($"api/personal/sessions/{approved.GetProperty("sessionId").GetGuid()}/release", null));

        Assert.True(preview.GetProperty("connectable").GetBoolean());
        Assert.True(preview.GetProperty("hasPassword").GetBoolean());
        Assert.Equal("share_not_found", (await unknown.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
        Assert.Equal("share_password_wrong", (await wrong.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
        Assert.Equal("PendingOwnerApproval", asked.GetProperty("state").GetString());
        Assert.Equal("等待同意", incoming.GetProperty("stateText").GetString());
        Assert.Equal("Fulfilled", approved.GetProperty("state").GetString());
        // Right after approval, the requester's only session is in the Reserved state.
        Assert.Equal("Reserved", sessions.EnumerateArray().Single().GetProperty("state").GetString());
        Assert.Equal("Released", released.GetProperty("state").GetString());
    }

    [Fact]
    public async Task Ads_and_premium_quote_come_from_the_service()
    {
        await using var app = await DesktopWebProcess.StartAsync(service.BaseUrl);
        using var browser = await SignInAsync(app, "13800001005");

        var ads = await browser.GetFromJsonAsync<AdsDto>("api/personal/ads");
        // A quote query for one kind of guarantee, with an amount and a term; the two unused
        // fields are null.
        var quote = await Json(await browser.PostAsJsonAsync("api/personal/ads/premium-quote",
            new PremiumQuoteQuery("施工", "投标保函", "标准", null, null, "1000000", "12")));

        Assert.NotEmpty(ads!.Guarantee.Items);
        Assert.NotEqual(0, quote.GetArrayLength());
        // Every quoted item must carry a premium above zero, not just appear.
        Assert.All(quote.EnumerateArray(), item => Assert.True(item.GetProperty("premium").GetDecimal() > 0));
    }
}
