/*
 * Tests the LAN transfer service over the loopback address. A Receiver runs a receiving
 * FileTransferService in the background and answers each incoming request according to its accept
 * flag. It also turns the "FILE_SAVED|" messages raised through ErrorOccurred into saved paths
 * that a test can await. Sends go through a separate service instance in SendAsync. Other tests
 * write the TCP request by hand to break off a transfer, query the UDP discovery responder, and
 * check LocalTransferHistory's cap, on/off setting and size formatting. Every test that listens
 * disposes its Receiver with await using, which cancels and stops the listening loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using TeltaVel.Windows.Helpers;
using TeltaVel.Windows.Services;
using Xunit;

namespace TeltaVel.Windows.Tests;

/// <summary>局域网互传（只在 127.0.0.1 上）：发送、接收时确认或拒绝、发现应答，以及本地传输记录。</summary>
public class LanTransferTests
{
    /// <summary>像互传页面那样：在 ReceiveRequest 事件里直接接受或拒绝（null：不作答）。</summary>
    private sealed class Receiver : IAsyncDisposable
    {
        /// <summary>
        /// The receiving instance. The broken-sender test reads its State after the failure.
        /// </summary>
        public readonly FileTransferService Service = new();
        public readonly string Dir = TestEnvironment.NewDir("recv");
        /// <summary>
        /// Records every ReceiveRequest in arrival order, including rejected and unanswered ones,
        /// so index 0 is the first request.
        /// </summary>
        public readonly List<(string Sender, string File, long Size)> Requests = new();
        /// <summary>FILE_SAVED 到达时文件的大小，即页面记入历史的大小</summary>
        public readonly List<long> SizesAtSave = new();
        /// <summary>ErrorOccurred 报告的其他消息</summary>
        public readonly List<string> Errors = new();
        /// <summary>
        /// _cts and _loop belong together: the token stops the receive loop, and DisposeAsync
        /// awaits _loop. _saved is swapped after every read so that each wait sees a new save;
        /// RunContinuationsAsynchronously keeps the awaiting test from resuming on the thread that
        /// raised the event.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        private readonly Task _loop;
        private TaskCompletionSource<string> _saved = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Receiver(bool? accept)
        {
            Service.ReceiveRequest += (sender, file, size) =>
            {
                Requests.Add((sender, file, size));
                // The accept call is not awaited, so the handler returns at once. When accept is
                // null nothing is answered, which leaves the sender waiting for the cancellation
                // test.
                if (accept == true) _ = Service.AcceptFileAsync();
                else if (accept == false) Service.RejectFile();
            };
            Service.ErrorOccurred += msg =>
            {
                // Any message without the prefix counts as an error; the broken-sender test polls
                // this list.
                if (!msg.StartsWith("FILE_SAVED|")) { Errors.Add(msg); return; }
                // "FILE_SAVED|" is 11 characters, so Substring(11) is the saved path. The size is
                // read at that moment, as the page would record it.
                SizesAtSave.Add(new FileInfo(msg.Substring(11)).Length);
                // TrySetResult ignores a second save that arrives before NextSavedAsync has
                // replaced the source, so such a save is never awaited.
                _saved.TrySetResult(msg.Substring(11));
            };
            // Listening starts in the constructor and runs until the token is cancelled or Stop is
            // called.
            _loop = Service.StartReceiveAsync(Dir, "接收方", _cts.Token);
        }

        public async Task<string> NextSavedAsync()
        {
            // Waits at most ten seconds; a timeout throws and fails the test.
            var path = await _saved.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // Replacing the source only after reading it means the next call waits for a later
            // save, so tests call this between two sends.
            _saved = new(TaskCreationOptions.RunContinuationsAsynchronously);
            return path;
        }

        public async ValueTask DisposeAsync()
        {
            // Cancels, stops, then awaits the loop so it has ended before the next test listens; a
            // faulted loop would rethrow here.
            _cts.Cancel();
            Service.Stop();
            await _loop;
        }
    }

    /// <summary>
    /// Each call uses a new sender instance and returns it so that tests can read its final State.
    /// Each progress percentage is appended to the optional list.
    /// </summary>
    private static async Task<FileTransferService> SendAsync(string name, byte[] data, List<int>? progress = null)
    {
        var sender = new FileTransferService();
        if (progress != null) sender.ProgressChanged += progress.Add;
        // The send runs on the thread pool and is limited to ten seconds in total.
        await Task.Run(() => sender.SendFileAsync("127.0.0.1", "发送方", new MemoryStream(data), name, data.Length))
            .WaitAsync(TimeSpan.FromSeconds(10));
        return sender;
    }

    [Fact]
    public async Task AcceptedFileArrivesWholeAndASecondCopyGetsANewName()
    {
        await using var receiver = new Receiver(accept: true);
        var data = new byte[300_000];
        // Seed 1 makes the 300,000 bytes repeatable; the test requires more than one progress
        // report for them.
        new Random(1).NextBytes(data);
        var progress = new List<int>();

        var sender = await SendAsync("报告.bin", data, progress);
        var first = await receiver.NextSavedAsync();
        // The same name is sent again; the receiver is expected to save "报告_1.bin" rather than
        // overwrite the first file.
        await SendAsync("报告.bin", data);
        var second = await receiver.NextSavedAsync();

        Assert.Equal(FileTransferService.TransferState.Success, sender.State);
        Assert.Equal(("发送方", "报告.bin", 300_000L), receiver.Requests[0]);
        Assert.Equal(Path.Combine(receiver.Dir, "报告.bin"), first);
        Assert.Equal(data, File.ReadAllBytes(first));
        Assert.Equal(Path.Combine(receiver.Dir, "报告_1.bin"), second);
        // Both sizes equal the full length, showing that each file is complete when FILE_SAVED is
        // raised.
        Assert.Equal(new[] { 300_000L, 300_000L }, receiver.SizesAtSave);
        Assert.True(progress.Count > 1);
        Assert.Equal(100, progress[^1]);
    }

    [Fact]
    public async Task RejectedSenderIsToldAndNothingIsWritten()
    {
        await using var receiver = new Receiver(accept: false);

        var sender = await SendAsync("a.txt", Encoding.UTF8.GetBytes("不要"));

        Assert.Equal(FileTransferService.TransferState.Rejected, sender.State);
        Assert.Single(receiver.Requests);
        // Not even an empty or partial file may be left behind.
        Assert.Empty(Directory.GetFiles(receiver.Dir));
    }

    [Fact]
    public async Task SenderWaitingForTheAnswerEndsWhenItsTokenIsCancelled()
    {
        await using var receiver = new Receiver(accept: null);
        var sender = new FileTransferService();
        var waiting = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancelling only after WaitingConfirm makes sure the request already reached the
        // receiver.
        sender.StateChanged += s => { if (s == FileTransferService.TransferState.WaitingConfirm) waiting.TrySetResult(); };
        using var cts = new CancellationTokenSource();

        var send = sender.SendFileAsync("127.0.0.1", "发送方", new MemoryStream(new byte[10]), "a.txt", 10, cts.Token);
        await waiting.Task.WaitAsync(TimeSpan.FromSeconds(10));
        cts.Cancel();

        // The send must end within five seconds of cancellation; its final state is not checked.
        await send.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Empty(Directory.GetFiles(receiver.Dir));
    }

    [Fact]
    public async Task SenderThatDisconnectsPartwayLeavesNoFileAndAnError()
    {
        await using var receiver = new Receiver(accept: true);
        // A raw client makes it possible to close after part of the data. Disposing it at the end
        // of the block drops the connection after 10 of the 1000 declared bytes.
        using (var tcp = new TcpClient())
        {
            await tcp.ConnectAsync(IPAddress.Loopback, FileTransferService.Port);
            var s = tcp.GetStream();
            var name = Encoding.UTF8.GetBytes("半截.bin");
            // 请求：类型 1、发送方名称、文件名、8 字节大端文件大小（声明 1000 字节）
            s.Write([0x01, 1, (byte)'x', (byte)name.Length, .. name, 0, 0, 0, 0, 0, 0, 0x03, 0xE8]);
            // The receiver's one-byte answer must be 0x01 before any data is written.
            Assert.Equal(0x01, s.ReadByte());
            s.Write([0x02, .. new byte[10]]);
        }

        // Polls up to 100 × 50 ms = 5 s for the receiver to report an error.
        for (int i = 0; i < 100 && receiver.Errors.Count == 0; i++) await Task.Delay(50);
        Assert.NotEmpty(receiver.Errors);
        Assert.Empty(Directory.GetFiles(receiver.Dir));
        Assert.Equal(FileTransferService.TransferState.Error, receiver.Service.State);
    }

    [Fact]
    public async Task FileNameWithPathPartsIsSavedInsideTheSaveFolder()
    {
        await using var receiver = new Receiver(accept: true);

        // Both the plain "../" and the URL-encoded "%2F" form are expected to be reduced to a bare
        // name inside receiver.Dir.
        await SendAsync("../x.txt", Encoding.UTF8.GetBytes("x"));
        var first = await receiver.NextSavedAsync();
        await SendAsync("..%2Fy.txt", Encoding.UTF8.GetBytes("y"));
        var second = await receiver.NextSavedAsync();

        Assert.Equal(Path.Combine(receiver.Dir, "x.txt"), first);
        Assert.Equal(Path.Combine(receiver.Dir, "y.txt"), second);
    }

    [Fact]
    public async Task DiscoveryResponderAnswersOnlyTheDiscoverMessage()
    {
        var discovery = new DeviceDiscovery();
        using var cts = new CancellationTokenSource();
        var responder = discovery.StartRespondAsync("我的电脑", cts.Token);
        // Port 0 lets the system pick a free local port, and the reply comes back to it.
        using var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var target = new IPEndPoint(IPAddress.Loopback, 19876);

        await client.SendAsync(Encoding.UTF8.GetBytes("HELLO"), target);
        // After 300 ms with nothing available, the test concludes that other text got no reply.
        await Task.Delay(300);
        Assert.Equal(0, client.Available);

        await client.SendAsync(Encoding.UTF8.GetBytes("RETROBOX_DISCOVER"), target);
        var reply = await client.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("RETROBOX_RESPONSE 我的电脑", Encoding.UTF8.GetString(reply.Buffer));

        cts.Cancel();
        // Awaiting the responder after cancellation checks that it ends.
        await responder;
    }

    [Fact]
    public void HistoryKeepsTheNewestHundredFirstAndClears()
    {
        // History is global and persists between tests, so it is cleared first.
        LocalTransferHistory.Clear();
        // 105 entries with even i marked as received. Newest first and capped at 100, so f0–f4
        // drop out: the first entry is f104 (even, so received) and the last is f5.
        for (int i = 0; i < 105; i++)
            LocalTransferHistory.Add($"f{i}.txt", $"/tmp/f{i}.txt", i, i % 2 == 0);

        var all = LocalTransferHistory.GetAll();
        Assert.Equal(100, all.Count);
        Assert.Equal(("f104.txt", true), (all[0].FileName, all[0].IsReceive));
        Assert.Equal("f5.txt", all[^1].FileName);

        LocalTransferHistory.Clear();
        Assert.Empty(LocalTransferHistory.GetAll());
    }

    [Fact]
    public void NothingIsKeptWhileSavingHistoryIsOff()
    {
        LocalTransferHistory.Clear();
        SettingsHelper.SetSaveHistory(false);
        try
        {
            LocalTransferHistory.Add("a.txt", "/tmp/a.txt", 1, true);
            Assert.Empty(LocalTransferHistory.GetAll());
        }
        finally { SettingsHelper.SetSaveHistory(true); }
    }

    [Fact]
    public void SizesAreShownInBinaryUnits()
    {
        // Worked values: 1023 stays in bytes; 1536/1024 = 1.5 KB; 2·1048576 = 2.0 MB;
        // 1610612736/1073741824 = 1.5, shown with two decimals for GB.
        Assert.Equal("1023 B", LocalTransferHistory.FormatSize(1023));
        Assert.Equal("1.5 KB", LocalTransferHistory.FormatSize(1536));
        Assert.Equal("2.0 MB", LocalTransferHistory.FormatSize(2 * 1048576L));
        Assert.Equal("1.50 GB", LocalTransferHistory.FormatSize(1610612736L));
    }
}
