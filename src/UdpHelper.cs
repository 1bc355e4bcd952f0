/*
 * Wraps one UDP socket that every instance shares through a static field. It sends a command and
 * waits for the first reply, and it turns search replies into DeviceInfo records. Constructing a
 * helper closes whatever socket is in the shared field, and Init binds a new one to the host
 * endpoint with broadcast enabled, so Init must run before SendCommandAndReceive. Discovered
 * devices build up in a static list across instances and calls, and a static count of live helpers
 * decides which Dispose closes the socket.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Soltedex.Udp
{
    public class UdpHelper : IDisposable
    {

         /// <summary>
         /// The most recent Init replaces this shared client, so helpers created earlier send
         /// through the newest socket.
         /// </summary>
         static UdpClient _udpClient = null;
        /// <summary>
        /// Static and never cleared, so devices from every search by any helper stay in it;
        /// ParseDeviceResponse and IsDuplicate lock on it.
        /// </summary>
        static  List<DeviceInfo> foundDevices = new List<DeviceInfo>();
        /// <summary>
        /// Helpers not yet disposed or finalized; the last one to go closes the shared socket.
        /// </summary>
        static int _helperCount = 0;

        /// <summary>
        /// Where every command is sent: the broadcast address unless set.
        /// </summary>
        public static IPAddress DeviceAddress { get; set; } = IPAddress.Broadcast;

        private readonly string _hostIp;
        private readonly int _hostPort;
        private readonly int _devicePort;
        private bool _isDisposed = false;

        // 设备响应指令头
        private static  readonly ushort DeviceResponseCommand = 0xFD06;

        /// <summary>
        /// Arguments are checked only after counting, and a bad argument throws before the shared
        /// socket is touched.
        /// </summary>
        public UdpHelper(string hostIp, int hostPort, int devicePort)
        {
            // Counted first: a constructor that throws still runs the finalizer, which uncounts.
            Interlocked.Increment(ref _helperCount);
            // 验证参数
            if (string.IsNullOrEmpty(hostIp))
                throw new ArgumentNullException(nameof(hostIp), "主机IP不能为空");

            if (hostPort < 1 || hostPort > IPEndPoint.MaxPort)
                throw new ArgumentOutOfRangeException(nameof(hostPort), "端口号必须在1-65535之间");

            if (devicePort < 1 || devicePort > IPEndPoint.MaxPort)
                throw new ArgumentOutOfRangeException(nameof(devicePort), "设备端口号必须在1-65535之间");

            _hostIp = hostIp;
            _hostPort = hostPort;
            _devicePort = devicePort;


            // 先关闭并释放已有的资源
            if (_udpClient != null)
            {
                // Closes the socket an earlier helper left in the shared field; the field stays
                // non-null until Init assigns a new client.
                _udpClient.Close();
                _udpClient.Dispose();
            }

          
        }

        /// <summary>
        /// 初始化UDP客户端
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        public void Init()
        {
            // 检查是否已释放
            CheckDisposed();

            // Any failure, including a host IP that doesn't parse, is rethrown as
            // InvalidOperationException with the original exception kept as InnerException.
            try
            {
                // 转换IP地址
                IPAddress ipAddress = IPAddress.Parse(_hostIp);

                // 创建本地绑定点并初始化UDP客户端
                IPEndPoint localEndPoint = new IPEndPoint(ipAddress, _hostPort);
                // Binding to the host endpoint fixes the local address and port that replies must
                // reach.
                _udpClient = new UdpClient(localEndPoint);

                // 启用广播
                _udpClient.EnableBroadcast = true;
            }
            catch (SocketException ex)
            {
                // 转换为通用异常，避免平台相关异常类型
                throw new InvalidOperationException($"UDP客户端初始化失败: {ex.Message}", ex);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"初始化失败: {ex.Message}", ex);
            }

    

        }

        /// <summary>
        /// 发送指定命令并接收响应
        /// </summary>
        /// <param name="commandBytes"></param>
        /// <param name="timeoutMs"></param>
        /// <returns></returns>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        /// <exception cref="TimeoutException"></exception>
        public ResultDto SendCommandAndReceive(byte[] commandBytes, int timeoutMs = 5000)
        {
            // 检查是否已释放
            CheckDisposed();

            // 验证参数
            if (_udpClient == null)
                throw new InvalidOperationException("UDP客户端未初始化，请先调用Init()方法");

            // The timeout limits the total wait for a reply, not each receive call.
            if (timeoutMs <= 0)
                throw new ArgumentOutOfRangeException(nameof(timeoutMs), "超时时间必须大于0");

            // Every failure except a timeout, including a null command array, comes out wrapped in
            // InvalidOperationException.
            try
            {
                // 1. 广播发送指令到设备
                IPEndPoint targetEndPoint = new IPEndPoint(DeviceAddress, _devicePort);
                // Every command goes to DeviceAddress, broadcast by default, so any device on the
                // port may reply; the first datagram wins whoever sent it.
                _udpClient.Send(commandBytes, commandBytes.Length, targetEndPoint);

                // 2. 创建远程端点用于接收数据，初始化为特殊地址
                IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

                // 3. 超时等待响应
                DateTime startTime = DateTime.Now;
                byte[] receivedData = null;

                // Polls with 100 ms receives until the total time is used up, so the real wait can
                // run past timeoutMs by up to one poll.
                while ((DateTime.Now - startTime).TotalMilliseconds < timeoutMs)
                {
                    try
                    {
                        // 设置接收超时，避免无限等待
                        _udpClient.Client.ReceiveTimeout = 100; // 内部超时，循环检查
                        // Receive overwrites remoteEndPoint with the sender, and that is the
                        // address ResultDto reports.
                        receivedData = _udpClient.Receive(ref remoteEndPoint);

                        // 若收到数据，跳出循环
                        if (receivedData != null && receivedData.Length > 0)
                        {
                            // A zero-length datagram does not end the wait.
                            break;
                        }
                    }
                    catch (SocketException ex)
                    {
                        // 检查是否为超时异常
                        if (ex.SocketErrorCode == SocketError.TimedOut)
                        {
                            // 超时是正常情况，继续循环等待直到总超时
                            continue;
                        }
                        else
                        {
                            // 其他Socket异常视为真正错误
                            throw new InvalidOperationException($"接收数据错误: {ex.Message}", ex);
                        }
                    }
                }

                // 检查是否收到响应
                if (receivedData == null)
                {
                    throw new TimeoutException($"发送指令后{timeoutMs}毫秒内未收到任何响应");
                }

                // 4. 返回设备响应
                return new ResultDto()
                {
                    responseData = receivedData,
                    remoteEndPoint = remoteEndPoint
                };
            }
            catch (TimeoutException)
            {
                // 直接重新抛出超时异常
                throw;
            }
            catch (Exception ex)
            {
                // 将底层实现异常转换为更通用的异常类型
                throw new InvalidOperationException($"发送接收过程出错: {ex.Message}", ex);
            }
        }



        /// <summary>
        /// Reads a search reply laid out as FD 06, a 6-byte MAC, an identifier byte and a device-id
        /// byte, so it needs at least 10 bytes. Any rejection or parse error returns null instead
        /// of throwing.
        /// </summary>
        public List<DeviceInfo> ParseDeviceResponse(byte[] data, string ipAddress)
        {
            // 1. 基本验证：数据长度检查
            if (data == null || data.Length < 10)
            {
                Console.WriteLine($"无效响应（长度不足，实际{data?.Length}字节）");
                return null;
            }
            else
            {

                try
                {
                    // 2. 校验指令头
                    ushort receivedCommand = (ushort)((data[0] << 8) | data[1]);
                    if (receivedCommand != DeviceResponseCommand)
                    {
                        Console.WriteLine($"无效指令（实际0x{receivedCommand:X4}，预期0x{DeviceResponseCommand:X4}）");
                        return null;
                    }

                    // 3. 解析MAC地址 (06 00 F4 32 50 4A 03)，6字节的MAC
                    int offset = 2;
                    byte[] macBytes = new byte[6];

                    Array.Copy(data, offset, macBytes, 0, 6);
                    // For example, AA BB CC 01 02 03 gives "AA:BB:CC:01:02:03"; duplicate checks
                    // compare this text.
                    string macAddress = BitConverter.ToString(macBytes).Replace("-", ":");
                    offset += 6;

                    byte checkMark = data[offset];
                    // For example, byte 0x1A gives "0x1A".
                    string identifier = $"0x{checkMark:X2}";
                    offset += 1;
                    // Only one byte is read, so the value is 0–255 even though the type is ushort.
                    ushort deviceId = data[offset];
                    offset += 1;

                    // ParamBytes holds the reply array itself, which Restart later changes and
                    // sends.
                    DeviceInfo info = new DeviceInfo()
                    {
                        MacAddress = macAddress,
                        Identifier = identifier,
                        DeviceId = deviceId,
                        IpAddress = ipAddress,
                        MacBytes = macBytes,
                        ParamBytes = data,
                    };

                    // A MAC already in the list keeps its entry; only its IP is refreshed. One lock
                    // covers the check, the add and the loop.
                    lock (foundDevices)
                    {
                        // IsDuplicate takes the same lock again; Monitor locks are re-entrant for
                        // the owning thread, so this does not block.
                        if (!IsDuplicate(info))
                        {
                            foundDevices.Add(info);
                        }
                        else
                        {
                            foreach (var device in foundDevices)
                            {
                                if (device.MacAddress == info.MacAddress)
                                {
                                    device.IpAddress = info.IpAddress;
                                    device.MacAddress = info.MacAddress;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("解析响应失败: " + ex.Message);
                    return null;
                }

                // The caller gets the live static list, so later parses by any helper change what
                // it sees.
                return foundDevices;
            }
        }

        /// <summary>
        /// Compares only the MAC text, so a device replying from a new IP still counts as a
        /// duplicate.
        /// </summary>
        public bool IsDuplicate(DeviceInfo device)
        {

            bool isDuplicate = false;
            lock (foundDevices)
            {
                isDuplicate = foundDevices.Exists(d => d.MacAddress == device.MacAddress);

            }

            return isDuplicate;
        }

        // 释放资源的受保护方法
        protected virtual void Dispose(bool disposing)
        {
            // _isDisposed ensures repeated calls decrement the counter only once.
            if (!_isDisposed)
            {
                // Also decremented on the finalizer path, so a helper that is never disposed still
                // gives up its count when collected.
                bool lastHelper = Interlocked.Decrement(ref _helperCount) == 0;
                // On the finalizer path the socket is left open even if this was the last helper.
                if (disposing)
                {
                    // 释放托管资源
                    if (_udpClient != null && lastHelper)
                    {
                        // The socket is static and shared, so only the last helper closes it.
                        _udpClient.Close();
                        _udpClient = null;
                    }
                }

                _isDisposed = true;
            }

        }
        /// <summary>
        /// Only Init and SendCommandAndReceive call this; ParseDeviceResponse and IsDuplicate still
        /// work after disposal.
        /// </summary>
        private void CheckDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(UdpHelper), "当前对象已释放，无法执行操作");
        }

        // 公开的释放方法（实现IDisposable接口）
        public void Dispose()
        {
            // 释放托管和非托管资源
            Dispose(true);
            // 阻止GC调用终结器（已经手动释放资源）
            GC.SuppressFinalize(this);
        }

        // 终结器（仅在未调用Dispose时执行）
        ~UdpHelper()
        {
            // 只释放非托管资源
            Dispose(false);
        }
    }
}
