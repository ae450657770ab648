using System.Text.Json;
using TeltaVel.Windows.Helpers;
using Xunit;
using static TeltaVel.Windows.Tests.ApiStandIn;

namespace TeltaVel.Windows.Tests;

/// <summary>账号、意见反馈、漂流瓶、赞助榜与检查更新：经 ApiClient，按各窗口的调用方式，对 API 替身运行。</summary>
public class AccountTests
{
    [Fact]
    public async Task RegisteredAccountSignsInWithPasswordAndIsAMemberOnlyWhenMadeOne()
    {
        // This test does not go through SignUpAsync, so it starts the server itself; its fixed
        // number begins with 137 and cannot collide with the 139 numbers that SignUpAsync hands
        // out.
        await EnsureStartedAsync();
        const string phone = "13712345678";
        Assert.Equal(200, Code(await ApiClient.PostAsync("/send-code", JsonSerializer.Serialize(new { phone }))));
        // The code comes from the state shared with the server; the ! assumes the send-code
        // request above stored one for this phone.
        var code = State.LatestCode(phone)!;
        // Data fails the test at once unless the reply code is 200.
        Data(await ApiClient.PostAsync("/register", JsonSerializer.Serialize(new { phone, password = "secret1", code })));

        var login = Data(await ApiClient.PostAsync("/login-password", JsonSerializer.Serialize(new { phone, password = "secret1" })));
        Assert.Equal(phone, login.GetProperty("user").GetProperty("phone").GetString());
        // The membership checks below depend on this stored token.
        SettingsHelper.SetUserToken(login.GetProperty("token").GetString()!);

        // Three outcomes are expected: false for a signed-in non-member, true once the account is
        // made a member, and null when no token is set.
        Assert.False(await ApiClient.IsLoggedInMemberAsync());
        State.SetMember(phone, true);
        Assert.True(await ApiClient.IsLoggedInMemberAsync());
        SettingsHelper.SetUserToken("");
        Assert.Null(await ApiClient.IsLoggedInMemberAsync());
    }

    [Fact]
    public async Task UnknownTokenIsAnsweredAsExpiredAndWrongPasswordIsRefused()
    {
        var phone = await SignUpAsync();
        // Only a non-200 code is required here, not any particular error code.
        Assert.NotEqual(200, Code(await ApiClient.PostAsync("/login-password", JsonSerializer.Serialize(new { phone, password = "wrong00" }))));

        SettingsHelper.SetUserToken("not-a-token");
        Assert.Equal(401, Code(await ApiClient.GetAsync("/user/profile")));
        Assert.Null(await ApiClient.IsLoggedInMemberAsync());
    }

    [Fact]
    public async Task ForgottenPasswordIsResetWithACodeAndTheCodeIsUsedOnce()
    {
        var phone = await SignUpAsync();
        await ApiClient.PostAsync("/send-code", JsonSerializer.Serialize(new Dictionary<string, string> { ["phone"] = phone }));
        var code = State.LatestCode(phone)!;
        // The same body is sent twice below, so the second request reuses a code that has already
        // been consumed.
        var body = JsonSerializer.Serialize(new Dictionary<string, string> { ["code"] = code, ["newPassword"] = "newpass1", ["phone"] = phone });

        Data(await ApiClient.PostAsync("/forgot-password", body));

        // The second reset must be refused; the login after it proves the first reset set the new
        // password.
        Assert.NotEqual(200, Code(await ApiClient.PostAsync("/forgot-password", body)));
        Data(await ApiClient.PostAsync("/login-password", JsonSerializer.Serialize(new { phone, password = "newpass1" })));
    }

    [Fact]
    public async Task QrLoginIsConfirmedByTheSignedInPhone()
    {
        var phone = await SignUpAsync();
        // The phone's token is kept aside, then cleared so the QR code is generated without a
        // signed-in user.
        var phoneToken = SettingsHelper.GetUserToken();
        SettingsHelper.SetUserToken("");
        var session = Data(await ApiClient.PostAsync("/qrcode/generate", JsonSerializer.Serialize(new { deviceType = "windows" })))
            .GetProperty("session_id").GetString();
        Assert.Equal("pending", Data(await ApiClient.GetAsync($"/qrcode/status/{session}")).GetProperty("status").GetString());

        // Only the confirm call runs under the phone's token; the token is cleared again so the
        // status poll stays anonymous.
        SettingsHelper.SetUserToken(phoneToken);
        Data(await ApiClient.PostAsync("/qrcode/confirm", JsonSerializer.Serialize(new { session_id = session })));
        SettingsHelper.SetUserToken("");

        var status = Data(await ApiClient.GetAsync($"/qrcode/status/{session}"));
        Assert.Equal("confirmed", status.GetProperty("status").GetString());
        Assert.Equal(phone, status.GetProperty("user").GetProperty("phone").GetString());
        // The token returned by the confirmed session must sign in as the same account, which is
        // not a member.
        SettingsHelper.SetUserToken(status.GetProperty("token").GetString()!);
        Assert.False(await ApiClient.IsLoggedInMemberAsync());
    }

    [Fact]
    public async Task FeedbackOfAtMostThirtyCharactersIsListedAsPending()
    {
        await SignUpAsync();
        Data(await ApiClient.PostAsync("/feedback/send", JsonSerializer.Serialize(new { content = "希望增加夜间模式" })));
        // The raw reply is parsed here because Data would fail the test on the non-200 reply this
        // step expects; 31 characters is one over the 30-character limit.
        var tooLong = JsonDocument.Parse((await ApiClient.PostAsync("/feedback/send",
            JsonSerializer.Serialize(new { content = new string('长', 31) })))!).RootElement;
        Assert.NotEqual(200, tooLong.GetProperty("code").GetInt32());
        // The limit is checked in msg, because that is the field the feedback window reads for
        // errors.
        Assert.Contains("30", tooLong.GetProperty("msg").GetString());

        var list = Data(await ApiClient.GetAsync("/feedbacks"));
        // Only the accepted post may be listed, so the rejected one must not have been stored.
        var item = Assert.Single(list.EnumerateArray());
        Assert.Equal(("希望增加夜间模式", "pending"), (item.GetProperty("content").GetString(), item.GetProperty("status").GetString()));
    }

    [Fact]
    public async Task DriftBottlesAreListedForTheirSender()
    {
        await SignUpAsync();
        Data(await ApiClient.PostAsync("/bottle/send", JsonSerializer.Serialize(new { content = "你好，陌生人" })));

        // Unlike /feedbacks, which returns a bare array, this reply wraps the list in a "bottles"
        // property.
        var bottles = Data(await ApiClient.GetAsync("/bottles")).GetProperty("bottles");

        Assert.Equal("你好，陌生人", Assert.Single(bottles.EnumerateArray()).GetProperty("content").GetString());
    }

    [Fact]
    public async Task SponsorsAreListedHighestAmountFirst()
    {
        await EnsureStartedAsync();

        var list = Data(await ApiClient.GetAsync("/sponsors/top")).EnumerateArray().ToList();

        // The sponsors file lists 20 before 100.5, so the reversed order here shows the list is
        // sorted by amount.
        Assert.Equal(new[] { 100.5, 20 }, list.Select(x => x.GetProperty("amount").GetDouble()));
        Assert.Equal("小明", list[1].GetProperty("nickname").GetString());
    }

    [Fact]
    public async Task UpdateCheckComparesVersionsByNumberAndOffersTheInstaller()
    {
        await EnsureStartedAsync();

        var update = Data(await ApiClient.GetAsync("/app/check?package=com.fenlalia.toolbox.pc&version=0.0.5&version_code=4"));
        var current = Data(await ApiClient.GetAsync("/app/check?package=com.fenlalia.toolbox.pc&version=0.0.10&version_code=10"));

        Assert.True(update.GetProperty("has_update").GetBoolean());
        Assert.Equal("0.0.10", update.GetProperty("latest_version").GetString());
        Assert.Equal("修复若干问题", update.GetProperty("changelog").GetString());
        using var http = new HttpClient();
        // downloadUrl is absolute, so a plain HttpClient can fetch it, and the bytes must equal
        // the installer that ApiStandIn wrote.
        Assert.Equal(Installer, await http.GetByteArrayAsync(update.GetProperty("downloadUrl").GetString()));
        Assert.False(current.GetProperty("has_update").GetBoolean());
    }
}
