/*
 * Tests WebTransferService against the API helper from ApiStandIn. Each network test signs up
 * first with SignUpAsync, writes a random file with NewFile and shares it through ShareAsync. It
 * then claims and downloads the share, probes and verifies its direct link, or reads, cancels and
 * deletes it through the share history. The last test checks link recognition on plain strings.
 * All calls share the token Ct.
 */
using TeltaVel.Windows.Services;
using Xunit;
using static TeltaVel.Windows.Tests.ApiStandIn;

namespace TeltaVel.Windows.Tests;

/// <summary>网络分享：发送、领取与下载、直链验证、分享历史，经 WebTransferService 对 API 替身运行。</summary>
public class WebShareTests
{
    /// <summary>
    /// Static, so the one-minute limit counts from the class's first use and covers all its tests
    /// together, not each test.
    /// </summary>
    private static readonly CancellationToken Ct = new CancellationTokenSource(TimeSpan.FromMinutes(1)).Token;

    private static string NewFile(string name, int size)
    {
        var path = Path.Combine(TestEnvironment.NewDir("send"), name);
        var data = new byte[size];
        // Seeding with the size makes files of equal size identical.
        new Random(size).NextBytes(data);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// A non-empty phone turns on the phone check. byCode and byDirect choose code and direct-link
    /// access, and days defaults to 3.
    /// </summary>
    private static Task<Models.SendResult> ShareAsync(string path, string phone = "", bool byCode = true, bool byDirect = false,
        Action<long, long>? progress = null, int days = 3) =>
        WebTransferService.SendInitAsync(new List<string> { path }, days, phone != "", phone, false, "", byCode, byDirect, progress, Ct);

    [Fact]
    public async Task SharedFileIsClaimedByCodeAndDownloadedWhole()
    {
        await SignUpAsync();
        var path = NewFile("相册.bin", 500_000);
        var sent = new List<(long Sent, long Total)>();

        var share = await ShareAsync(path, byDirect: true, progress: (s, t) => sent.Add((s, t)));

        // The code is six digits, and the direct URL is a relative "/s/" path that tests prefix
        // with a host.
        Assert.Matches("^[0-9]{6}$", share.Code);
        Assert.StartsWith("/s/", share.DirectUrl);
        Assert.True(sent.Count > 1);
        Assert.Equal((500_000L, 500_000L), sent[^1]);

        var claim = await WebTransferService.ClaimAsync(share.Code, Ct);
        var file = Assert.Single(claim.Files);
        Assert.Equal(("相册.bin", 500_000L), (file.Name, file.Size));
        var dir = TestEnvironment.NewDir("recv");
        var got = new List<(long Done, long Total, long Speed)>();
        var saved = await WebTransferService.DownloadAsync(file.Url, dir, file.Name, (d, t, s) => got.Add((d, t, s)), Ct);
        // Downloading the same name again is expected to save under "_1" instead of overwriting.
        var again = await WebTransferService.DownloadAsync(file.Url, dir, file.Name, null, Ct);

        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(saved));
        Assert.Equal((500_000L, 500_000L), (got[^1].Done, got[^1].Total));
        Assert.Equal(Path.Combine(dir, "相册_1.bin"), again);
    }

    [Fact]
    public async Task DirectLinkNamesWhatItNeedsAndAcceptsOneRightEntry()
    {
        await SignUpAsync();
        var share = await ShareAsync(NewFile("a.txt", 10), phone: "13911112222", byDirect: true);
        var token = WebTransferService.ExtractToken("https://www.share-host.example" + share.DirectUrl);

        var probe = await WebTransferService.ProbeDirectAsync(token, Ct);
        // Phone and code are both set, so two checks are needed; email is not.
        Assert.Equal(("active", true, false, true, 2), (probe.State, probe.NeedPhone, probe.NeedEmail, probe.NeedCode, probe.NeedCount));

        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            WebTransferService.VerifyDirectAsync(token, "13900000000", "", "000000", Ct));
        Assert.Equal("验证信息不正确", wrong.Message);
        // Only the code is given and it passes, so one correct entry is enough. The wrong phone
        // and code above are rejected with the given message.
        var right = await WebTransferService.VerifyDirectAsync(token, "", "", share.Code, Ct);
        Assert.Equal("a.txt", Assert.Single(right.Files).Name);

        // A token that matches no share probes as "missing".
        Assert.Equal("missing", (await WebTransferService.ProbeDirectAsync("ffff0000", Ct)).State);
    }

    [Fact]
    public async Task DirectLinkWithoutChecksPassesWithEmptyEntries()
    {
        await SignUpAsync();
        // No code and no phone leave zero checks, so empty entries verify.
        var share = await ShareAsync(NewFile("b.txt", 10), byCode: false, byDirect: true);
        var token = WebTransferService.ExtractToken("https://www.toolbox.example" + share.DirectUrl);

        Assert.Equal(0, (await WebTransferService.ProbeDirectAsync(token, Ct)).NeedCount);
        Assert.Single((await WebTransferService.VerifyDirectAsync(token, "", "", "", Ct)).Files);
    }

    [Fact]
    public async Task HistoryShowsTheShareUntilItIsCancelledAndDeleted()
    {
        await SignUpAsync();
        var share = await ShareAsync(NewFile("c.txt", 2048), phone: "13933334444");

        // The test expects exactly one history entry after signing up and sharing once.
        var listed = Assert.Single(await WebTransferService.GetHistoryAsync(Ct));
        Assert.Equal((share.ShareId, "active", 1, 2048L), (listed.Id, listed.Status, listed.FileCount, listed.TotalBytes));
        var detail = await WebTransferService.GetDetailAsync(share.ShareId, Ct);
        Assert.Equal(("13933334444", share.Code), (detail.ReceivePhone, detail.Code));
        // The share can also be claimed with the receiving phone number instead of the code.
        Assert.Single((await WebTransferService.ClaimAsync("13933334444", Ct)).Files);

        await WebTransferService.CancelAsync(share.ShareId, Ct);
        Assert.Equal("cancelled", Assert.Single(await WebTransferService.GetHistoryAsync(Ct)).Status);
        // A cancelled share can no longer be claimed by its code.
        await Assert.ThrowsAsync<InvalidOperationException>(() => WebTransferService.ClaimAsync(share.Code, Ct));

        await WebTransferService.DeleteAsync(share.ShareId, Ct);
        Assert.Empty(await WebTransferService.GetHistoryAsync(Ct));
    }

    [Fact]
    public async Task LongSharesNeedMembership()
    {
        var phone = await SignUpAsync();
        var path = NewFile("d.txt", 10);

        // A seven-day share is refused while the account is not a member, with a message naming
        // membership.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => ShareAsync(path, days: 7));
        Assert.Contains("会员", refused.Message);

        // Marks the signed-up phone as a member in the API helper's State, after which the same
        // request succeeds.
        State.SetMember(phone, true);
        Assert.Equal(7, (await ShareAsync(path, days: 7)).DurationDays);
    }

    [Fact]
    public void DirectLinksAreRecognisedBehindAnyHost()
    {
        Assert.True(WebTransferService.IsDirectLink("https://www.share-host.example/s/ab12cd34"));
        Assert.Equal("ab12cd34", WebTransferService.ExtractToken("https://www.toolbox.example/s/ab12cd34"));
        Assert.False(WebTransferService.IsDirectLink("123456"));
        Assert.False(WebTransferService.IsDirectLink("someone@example.com"));
        // A link with nothing after "/s/" gives an empty token.
        Assert.Equal("", WebTransferService.ExtractToken("https://www.toolbox.example/s/"));
    }
}
