/*
 * Finds peers on the local network by UDP broadcast on one fixed port. StartDiscoverAsync sends
 * the request message to the broadcast address, then spends up to 3000 ms collecting replies that
 * start with the response prefix and raises DeviceFound for each, and repeats until cancelled.
 * StartRespondAsync binds that port and answers each exact request with the prefix plus its device
 * name. Each start method refuses to run twice at once through its own flag, and its finally block
 * calls the matching stop helper, which clears the flag and releases the socket. Both start
 * methods assign the same _cts field, linked to the caller's token.
 */
using System.Net;

namespace TeltaVel.Windows.Services;

using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// 设备发现服务：UDP广播方式发现局域网设备
/// - Discover模式: 广播"RETROBOX_DISCOVER"
/// - Respond模式: 监听并回复"RETROBOX_RESPONSE"
/// </summary>
public class DeviceDiscovery
{
    private const int DiscoverPort = 19876;
    private const string DiscoverMsg = "RETROBOX_DISCOVER";
    private const string ResponseMsg = "RETROBOX_RESPONSE";
    /// <summary>
    /// Applied only as the responder socket's ReceiveTimeout, in milliseconds.
    /// </summary>
    private const int Timeout = 5000;

    private UdpClient? _discoverClient;
    private UdpClient? _respondClient;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set by the start method and cleared by its stop helper, so a second StartDiscoverAsync call
    /// returns at once while one is running.
    /// </summary>
    private bool _discovering;
    private bool _responding;

    /// <summary>
    /// Arguments are the sender's IP address as text and the device name. The same device is
    /// reported again in every round it answers, because nothing here remembers earlier replies.
    /// </summary>
    public event Action<string, string>? DeviceFound;
    public event Action<string>? Error;

    /// <summary>
    /// 开始发现设备（广播模式）
    /// </summary>
    public async Task StartDiscoverAsync(CancellationToken ct = default)
    {
        if (_discovering) return;
        _discovering = true;
        // The linked source ends the loop when either the caller's token or this source is
        // cancelled.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        try
        {
            // The client is not bound to a port, so the system picks one, and the responder
            // replies to that address and port.
            _discoverClient = new UdpClient();
            _discoverClient.EnableBroadcast = true;
            _discoverClient.Client.ReceiveTimeout = 1000;

            var data = Encoding.UTF8.GetBytes(DiscoverMsg);
            var broadcastEp = new IPEndPoint(IPAddress.Broadcast, DiscoverPort);

            while (!_cts.Token.IsCancellationRequested)
            {
                try
                {
                    // A failed send is ignored so that the round still listens for replies.
                    await _discoverClient.SendAsync(data, data.Length, broadcastEp);
                }
                catch { }

                // The async receive ignores ReceiveTimeout, so this round's token ends the wait
                // after 3000 ms even when no device answers, and the next broadcast goes out.
                using var round = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                round.CancelAfter(3000);
                while (!round.IsCancellationRequested)
                {
                    try
                    {
                        var result = await _discoverClient.ReceiveAsync(round.Token);
                        var response = Encoding.UTF8.GetString(result.Buffer);
                        // A reply such as "RETROBOX_RESPONSE Office" gives the name "Office" once
                        // the prefix is cut and the leading space trimmed. A reply with nothing
                        // after the prefix is reported under the fallback name.
                        if (response.StartsWith(ResponseMsg))
                        {
                            var senderIp = result.RemoteEndPoint.Address.ToString();
                            var deviceName = response[ResponseMsg.Length..].Trim();
                            if (string.IsNullOrEmpty(deviceName)) deviceName = "未知设备";
                            DeviceFound?.Invoke(senderIp, deviceName);
                        }
                    }
                    catch (SocketException) { }
                    catch (OperationCanceledException) when (!_cts.Token.IsCancellationRequested) { break; }
                    catch (OperationCanceledException) { return; }
                }
            }
        }
        catch (Exception ex)
        {
            Error?.Invoke($"设备发现失败: {ex.Message}");
        }
        finally
        {
            // Clears the flag and frees the socket, so a later start can run again.
            StopDiscover();
        }
    }

    /// <summary>
    /// 开始响应发现（被控端）
    /// </summary>
    public async Task StartRespondAsync(string deviceName, CancellationToken ct = default)
    {
        if (_responding) return;
        _responding = true;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        try
        {
            // Binds the fixed port on every interface. If the port is already taken, the
            // constructor throws and the outer catch reports it through Error.
            _respondClient = new UdpClient(DiscoverPort);
            _respondClient.Client.ReceiveTimeout = Timeout;

            while (!_cts.Token.IsCancellationRequested)
            {
                try
                {
                    var result = await _respondClient.ReceiveAsync(_cts.Token);
                    var msg = Encoding.UTF8.GetString(result.Buffer);
                    // The whole payload must equal the request text, unlike the prefix test on the
                    // discovering side.
                    if (msg == DiscoverMsg)
                    {
                        // Prefix, one space, then the name. The discovering side trims that space.
                        var response = $"{ResponseMsg} {deviceName}";
                        var data = Encoding.UTF8.GetBytes(response);
                        await _respondClient.SendAsync(data, data.Length, result.RemoteEndPoint);
                    }
                }
                catch (SocketException) { }
                catch (OperationCanceledException) { break; }
            }
        }
        catch (Exception ex)
        {
            Error?.Invoke($"响应失败: {ex.Message}");
        }
        finally
        {
            StopRespond();
        }
    }

    /// <summary>
    /// 停止所有操作
    /// </summary>
    public void Stop()
    {
        StopDiscover();
        StopRespond();
    }

    private void StopDiscover()
    {
        _discovering = false;
        _discoverClient?.Close();
        _discoverClient?.Dispose();
        _discoverClient = null;
    }

    private void StopRespond()
    {
        _responding = false;
        _respondClient?.Close();
        _respondClient?.Dispose();
        _respondClient = null;
        // Cancelling _cts ends any await that watches its token.
        _cts?.Cancel();
    }
}
