/*
 * Sends or receives one file over TCP on a fixed port using a small byte protocol. The sender
 * writes 0x01, a one-byte length and UTF-8 sender name, a one-byte length and UTF-8 file name, and
 * an 8-byte big-endian size. It then waits for one byte, and 0x01 means accept. It answers with
 * 0x02 and streams the raw file bytes. On the receiving side, StartReceiveAsync accepts
 * connections and passes each one to HandleReceiveConnection, which parses the header, parks the
 * connection in a single pending slot guarded by _pendingLock, and raises ReceiveRequest. The
 * application must then call AcceptFileAsync or RejectFile, which reply with 0x01 or 0x00.
 * Progress is reported in whole percent, and every State assignment raises StateChanged.
 */
using System.Net;

namespace TeltaVel.Windows.Services;

using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// 文件传输服务：TCP传输文件
/// - 接收模式: 监听端口
/// - 发送模式: 连接并发送文件
/// </summary>
public class FileTransferService
{
    public const int Port = 19877;
    /// <summary>
    /// Chunk size for both copying loops.
    /// </summary>
    private const int BufferSize = 8192;

    /// <summary>
    /// Shared by sending and receiving. Stop cancels it, and AcceptFileAsync reads with its token.
    /// </summary>
    private CancellationTokenSource? _cts;
    private TcpListener? _listener;
    private TcpClient? _client;

    private TransferState _state = TransferState.Idle;
    /// <summary>
    /// The single pending slot. These five fields describe the one request waiting for an answer,
    /// and they are read and written under _pendingLock.
    /// </summary>
    private TcpClient? _pendingClient;
    private NetworkStream? _pendingStream;
    private string _pendingFileName = "";
    private long _pendingFileSize;
    private string _pendingSaveDir = "";
    private readonly object _pendingLock = new();

    public enum TransferState
    {
        Idle,
        Connecting,
        WaitingConfirm,
        Transferring,
        Success,
        Rejected,
        Error
    }

    public event Action<TransferState>? StateChanged;
    public event Action<int>? ProgressChanged;
    public event Action<string>? ErrorOccurred;
    /// <summary>
    /// Arguments are the sender name, the cleaned file name and the announced size in bytes.
    /// </summary>
    public event Action<string, string, long>? ReceiveRequest;

    public TransferState State
    {
        get => _state;
        // Raises StateChanged on every assignment, even an unchanged value, on whichever thread
        // assigns it. On the receiving side that can be a thread-pool thread.
        private set
        {
            _state = value;
            StateChanged?.Invoke(value);
        }
    }

    /// <summary>
    /// 发送文件
    /// </summary>
    public async Task SendFileAsync(string serverIp, string senderName,
        Stream fileStream, string fileName, long fileSize,
        CancellationToken ct = default)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            State = TransferState.Connecting;
            _client = new TcpClient();
            // A refused or failed connection throws. The outer catch then sets Error and reports
            // the message.
            await _client.ConnectAsync(serverIp, Port, _cts.Token);

            using var stream = _client.GetStream();

            // 协议: 发送请求
            stream.WriteByte(0x01); // 传输请求
            // The length is one byte, so NameBytes shortens a UTF-8 name longer than 255 bytes.
            var nameBytes = NameBytes(senderName);
            stream.WriteByte((byte)nameBytes.Length);
            stream.Write(nameBytes);

            var fileNameBytes = NameBytes(fileName);
            stream.WriteByte((byte)fileNameBytes.Length);
            stream.Write(fileNameBytes);

            var fileSizeBytes = LongToBytes(fileSize);
            // Eight bytes, most significant first, matching BytesToLong on the receiver.
            stream.Write(fileSizeBytes);
            stream.Flush();

            State = TransferState.WaitingConfirm;

            // 异步等待对方确认，取消（令牌或 Stop）即结束等待
            var answer = new byte[1];
            // A read of 0 bytes means the peer closed, which becomes -1. A closed connection, a
            // 0x00 from RejectFile, or a pending request replaced by a newer one all end here as
            // Rejected.
            var confirmByte = await stream.ReadAsync(answer, _cts.Token) == 1 ? answer[0] : -1;
            if (confirmByte != 0x01)
            {
                State = TransferState.Rejected;
                return;
            }

            State = TransferState.Transferring;
            // The start marker that AcceptFileAsync waits for after it sends its acceptance.
            stream.WriteByte(0x02);
            stream.Flush();

            var buffer = new byte[BufferSize];
            long totalSent = 0;
            int lastPercent = 0;

            // Copies until fileStream reports end of data.
            while (!_cts.Token.IsCancellationRequested)
            {
                var bytesRead = await fileStream.ReadAsync(buffer, _cts.Token);
                if (bytesRead == 0) break;

                await stream.WriteAsync(buffer.AsMemory(0, bytesRead), _cts.Token);
                totalSent += bytesRead;

                // With fileSize 20000, after 8192 bytes the value is 819200 / 20000 = 40. Because
                // lastPercent starts at 0, a value of 0 is never raised.
                var percent = (int)(totalSent * 100 / fileSize);
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    ProgressChanged?.Invoke(percent);
                }
            }

            await stream.FlushAsync();
            State = TransferState.Success;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            State = TransferState.Error;
            ErrorOccurred?.Invoke(ex.Message);
        }
        finally
        {
            // Closing the client also ends the network stream, whatever the outcome.
            _client?.Close();
            _client = null;
        }
    }

    /// <summary>
    /// 开始监听文件传输服务
    /// </summary>
    public async Task StartReceiveAsync(string saveDir, string deviceName, CancellationToken ct = default)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // Listens on every interface. If the port is in use, Start throws and the catch
            // reports it.
            _listener = new TcpListener(IPAddress.Any, Port);
            _listener.Start();
            State = TransferState.Idle;

            while (!_cts.Token.IsCancellationRequested)
            {
                var client = await _listener.AcceptTcpClientAsync(_cts.Token);
                // Each connection is handled on the thread pool and not awaited, so the accept
                // loop goes straight back to waiting.
                _ = Task.Run(() => HandleReceiveConnection(client, saveDir));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke($"接收服务错误: {ex.Message}");
        }
        finally
        {
            _listener?.Stop();
            _listener = null;
        }
    }

    private Task HandleReceiveConnection(TcpClient client, string saveDir)
    {
        try
        {
            // The 30-second timeout applies to the synchronous reads used to parse the header and
            // to read the start marker. A stalled sender makes those reads throw.
            client.ReceiveTimeout = 30000;
            var stream = client.GetStream();

            // ReadByte returns -1 when the sender has closed, which also ends up in this branch.
            var type = stream.ReadByte();
            if (type != 0x01)
            {
                ErrorOccurred?.Invoke($"未知请求类型: {type}");
                client.Close();
                return Task.CompletedTask;
            }

            var nameLen = stream.ReadByte();
            // ReadByte yields 0 to 255, or -1 at end of stream. Only 0 and -1 are changed, both to
            // 1, so at least one byte is read.
            if (nameLen <= 0 || nameLen > 255) nameLen = Math.Clamp(nameLen, 1, 255);
            var nameBytes = ReadFully(stream, nameLen);
            var senderName = Encoding.UTF8.GetString(nameBytes);

            var fileNameLen = stream.ReadByte();
            if (fileNameLen <= 0 || fileNameLen > 255) fileNameLen = Math.Clamp(fileNameLen, 1, 255);
            var fileNameBytes = ReadFully(stream, fileNameLen);
            var rawFileName = Encoding.UTF8.GetString(fileNameBytes);
            // The name is cleaned before it appears in the event or becomes a path.
            var fileName = SanitizeFileName(rawFileName);

            var fileSizeBytes = ReadFully(stream, 8);
            var fileSize = BytesToLong(fileSizeBytes);

            // There is only one pending slot; a new request replaces an unanswered one and closes
            // that client, so its sender sees a rejection.
            lock (_pendingLock)
            {
                _pendingClient?.Close();
                _pendingClient = client;
                _pendingStream = stream;
                _pendingFileName = fileName;
                _pendingFileSize = fileSize;
                _pendingSaveDir = saveDir;
            }

            // The pending fields are set before the event is raised, so AcceptFileAsync or
            // RejectFile called synchronously from a handler acts on this connection.
            ReceiveRequest?.Invoke(senderName, fileName, fileSize);
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke("处理连接失败: " + ex.Message);
            client.Close();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// 确认接收文件
    /// </summary>
    public async Task AcceptFileAsync()
    {
        // Takes the pending request out of the slot, so a request that arrives during the
        // transfer neither changes nor closes it.
        TcpClient? client;
        NetworkStream? stream;
        string fileName, saveDir;
        long fileSize;
        lock (_pendingLock)
        {
            (client, stream, fileName, fileSize, saveDir) =
                (_pendingClient, _pendingStream, _pendingFileName, _pendingFileSize, _pendingSaveDir);
            _pendingClient = null;
            _pendingStream = null;
        }
        // Nothing is pending if the request was already accepted, rejected or never arrived.
        if (client == null || stream == null) return;
        try
        {
            // This acceptance byte is what lets SendFileAsync leave its wait.
            stream.WriteByte(0x01);
            stream.Flush();

            var startMarker = stream.ReadByte();
            if (startMarker == -1)
            {
                ErrorOccurred?.Invoke("发送方已断开连接");
                return;
            }
            if (startMarker != 0x02)
            {
                ErrorOccurred?.Invoke($"协议错误: 期望类型2，收到{startMarker}");
                return;
            }

            State = TransferState.Transferring;

            if (!Directory.Exists(saveDir))
                Directory.CreateDirectory(saveDir);

            // Never overwrites an existing file. See GetUniqueFilePath.
            var filePath = GetUniqueFilePath(saveDir, fileName);

            using var fs = File.Create(filePath);
            var buffer = new byte[BufferSize];
            long totalReceived = 0;
            int lastPercent = 0;

            // Stops at the announced size or when the sender closes; a short file is deleted and
            // reported as an error.
            while (totalReceived < fileSize)
            {
                // If no _cts exists, the read cannot be cancelled. If it is cancelled, the
                // exception reaches the general catch and State becomes Error.
                var bytesRead = await stream.ReadAsync(buffer, _cts?.Token ?? CancellationToken.None);
                if (bytesRead == 0) break;

                await fs.WriteAsync(buffer.AsMemory(0, bytesRead));
                totalReceived += bytesRead;

                // For example, 5000 of 10000 bytes gives 50. A change is raised only when the
                // whole percent moves.
                var percent = (int)(totalReceived * 100 / fileSize);
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    ProgressChanged?.Invoke(percent);
                }
            }

            // The file has to be closed before File.Delete, because File.Create opened it without
            // sharing.
            fs.Close();
            if (totalReceived < fileSize)
            {
                File.Delete(filePath);
                throw new IOException("发送方已断开连接，文件未接收完整");
            }
            State = TransferState.Success;
            // Success is reported through ErrorOccurred with a FILE_SAVED| prefix followed by the
            // full path, so handlers must tell it apart from real errors.
            ErrorOccurred?.Invoke($"FILE_SAVED|{filePath}");
        }
        catch (Exception ex)
        {
            State = TransferState.Error;
            ErrorOccurred?.Invoke(ex.Message);
        }
        finally
        {
            client.Close();
        }
    }

    /// <summary>
    /// 拒绝接收文件
    /// </summary>
    public void RejectFile()
    {
        // The slot is emptied whether or not the reply byte could be written.
        lock (_pendingLock)
        {
            try
            {
                // The sender treats any byte other than 0x01 as a rejection.
                if (_pendingStream != null && (_pendingClient?.Connected ?? false))
                {
                    _pendingStream.WriteByte(0x00);
                    _pendingStream.Flush();
                }
            }
            catch { }
            finally
            {
                _pendingClient?.Close();
                _pendingClient = null;
                _pendingStream = null;
                // State returns to Idle even when nothing was pending.
                State = TransferState.Idle;
            }
        }
    }

    /// <summary>
    /// 停止服务
    /// </summary>
    public void Stop()
    {
        // Cancels the token, stops accepting, and closes both the pending connection and any
        // outgoing one.
        _cts?.Cancel();
        _listener?.Stop();
        _pendingClient?.Close();
        _client?.Close();
    }

    #region 辅助方法

    /// <summary>
    /// Returns a buffer of the requested length. If the stream ends early, the unread tail stays
    /// zero and no error is raised.
    /// </summary>
    private static byte[] ReadFully(NetworkStream stream, int length)
    {
        var buffer = new byte[length];
        int bytesRead = 0;
        while (bytesRead < length)
        {
            var read = stream.Read(buffer, bytesRead, length - bytesRead);
            if (read <= 0) break;
            bytesRead += read;
        }
        return buffer;
    }

    /// <summary>名称的 UTF-8 字节，超过 255 字节时从扩展名之前逐字截短。</summary>
    private static byte[] NameBytes(string name)
    {
        // Only the part before the extension is shortened. For 300 three-byte characters plus
        // ".txt" (904 bytes), the stem drops to 83 characters, giving 249 + 4 = 253 bytes.
        var ext = Path.GetExtension(name);
        var stem = name[..^ext.Length];
        while (stem.Length > 0 && Encoding.UTF8.GetByteCount(stem + ext) > 255)
            stem = stem[..^1];
        return Encoding.UTF8.GetBytes(stem + ext);
    }

    private static string SanitizeFileName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "file";
        // Percent escapes are decoded first, so "a%20b.txt" becomes "a b.txt". Anything up to the
        // last '/' is then dropped.
        name = Uri.UnescapeDataString(name);
        var lastSlash = name.LastIndexOf('/');
        if (lastSlash >= 0) name = name[(lastSlash + 1)..];
        // On Windows this removes characters such as '\\' and ':', so "C:\\x\\y.txt" becomes
        // "Cxy.txt". A name left empty becomes "file".
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c.ToString(), "");
        name = name.Trim();
        return string.IsNullOrEmpty(name) ? "file" : name;
    }

    internal static string GetUniqueFilePath(string dir, string fileName)
    {
        // If "a.txt" exists, it tries "a_1.txt", then "a_2.txt", and so on. Each candidate is
        // built from the original stem, and the first name not yet taken is returned.
        var path = Path.Combine(dir, fileName);
        if (!File.Exists(path)) return path;

        var ext = Path.GetExtension(fileName);
        var nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
        int counter = 1;
        while (File.Exists(path))
        {
            path = Path.Combine(dir, $"{nameWithoutExt}_{counter}{ext}");
            counter++;
        }
        return path;
    }

    private static byte[] LongToBytes(long value)
    {
        // Most significant byte first. 1000 (0x3E8) becomes 00 00 00 00 00 00 03 E8.
        var bytes = new byte[8];
        for (int i = 7; i >= 0; i--)
        {
            bytes[i] = (byte)(value & 0xFF);
            value >>= 8;
        }
        return bytes;
    }

    private static long BytesToLong(byte[] bytes)
    {
        // Shifts in one byte at a time, the reverse of LongToBytes.
        long result = 0;
        for (int i = 0; i < 8; i++)
        {
            result <<= 8;
            result |= bytes[i] & 0xFF;
        }
        return result;
    }

    #endregion
}
