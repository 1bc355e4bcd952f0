using System.Net;

namespace Soltedex.Udp
{
    /// <summary>
    /// Pairs the first datagram received with the endpoint it came from.
    /// </summary>
    public class ResultDto
    {

        /// <summary>
        /// 收到的响应数据
        /// </summary>
        public byte[] responseData { get; set; }

        /// <summary>
        /// 设备的IP和端口
        /// </summary>
        public IPEndPoint remoteEndPoint { get; set; }
    }
}
