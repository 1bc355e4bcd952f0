/*
 * Data holders for a device's basic parameters. BasicParamParser fills them, and
 * UdpBusiness.SetBasicParam writes them back into the raw reply. BasicParamParser sets only Func
 * and NetBasic. ParamBuffer keeps the raw reply so that a later write can patch fields into it in
 * place and re-checksum it.
 */
using System;

namespace Soltedex.Udp.PA_Basic_para
{
    public class BasicParameter
    {
     

        /// <summary>
        /// Not set by BasicParamParser.
        /// </summary>
        public ushort StructCrc { get; set; }
        public FuncStruct Func { get; set; }
        public UartStruct Uart { get; set; }
        public NetBasicStruct NetBasic { get; set; }
        public NetAdvanceStruct NetAdvance { get; set; }
        public RegStruct Reg { get; set; }
        public KeepaliveStruct[] Keepalives { get; set; } // 2个心跳包
        public WebServerStruct WebServer { get; set; }

        /// <summary>
        /// The whole raw reply, header included, as stored by GetDeviceParam. SetBasicParam writes
        /// into this same array, so a write also changes this buffer.
        /// </summary>
        public byte[] ParamBuffer { get; set; }

     

    }



    /// <summary>
    /// Holds the two bytes read from packet offsets 14 and 15.
    /// </summary>
    public class FuncStruct
    {
        public byte PtclType { get; set; }           // 传输协议类型
        public byte PtclAddressFilter { get; set; }  // 协议地址过滤使能开关

    }

    public class UartStruct
    {
        public byte DataBits { get; set; }           // 数据位位数
        public byte StopBits { get; set; }           // 停止位类型
        public byte Parity { get; set; }             // 校验位类型
        public byte FlowControl { get; set; }        // 流控类型
        public byte CacheClear { get; set; }         // 数据缓存情况清零开关
        public byte AtPassEn { get; set; }           // 串口模式
        public uint BaudRate { get; set; }           // 波特率
    }

    /// <summary>
    /// SetBasicParam splits each address on '.', so each one needs at least four parts, and each
    /// part must be an integer from 0 to 255.
    /// </summary>
    public class NetBasicStruct
    {
        public string IpAddress { get; set; }        // 本机IP
        public string Gateway { get; set; }          // 网关
        public string SubnetMask { get; set; }       // 子网掩码
        public string Dns { get; set; }              // DNS服务器
        /// <summary>
        /// On write, this must fit in 124 ASCII bytes; the unused tail is sent as zero bytes.
        /// </summary>
        public string DesIpOrDomain { get; set; }    // 目标IP或域名
        public WorkMode WorkMode { get; set; }       // 工作模式
        /// <summary>
        /// Not written back by SetBasicParam.
        /// </summary>
        public bool DhcpEnabled { get; set; }        // DHCP开关
        /// <summary>
        /// Written as the last two of four bytes at packet offset 174; LocalPort goes at offset 178
        /// in the same way.
        /// </summary>
        public ushort DestinationPort { get; set; }  // 目标端口
        public ushort LocalPort { get; set; }        // 本地端口
    }

    public class NetAdvanceStruct
    {
        public byte ShortlinkConTime { get; set; }   // 短连接重连时间
        public byte ReconTime { get; set; }          // 网络重连时间
        public byte ReconNum { get; set; }           // 网络重连次数
        public byte ParaRefreshCode { get; set; }    // 参数刷新方式
        public ushort NoDataRebootTime { get; set; } // 长时间无数据重启时间
    }
    /// <summary>
    /// Stored as a single byte at packet offset 173, so these numeric values are what the device
    /// sees.
    /// </summary>
    public enum WorkMode
    {
        TCPC = 0, TCPS = 1, UDPC = 2, UDPS = 3, MQTTC = 4, HTTPC = 5
    }
    /// <summary>
    /// Unlike the other holders this is a struct, so assigning it copies the value.
    /// </summary>
    public struct RegStruct
    {
        public byte Mode { get; set; } // 注册包类型
        public byte ContentType { get; set; } // 注册包内容类型
        public string Content { get; set; }// 注册包内容
    }

    public class KeepaliveStruct
    {
        public byte Mode { get; set; }         // 心跳包类型
        public byte ContentType { get; set; }  // 心跳包数据类型
        public ushort Time { get; set; }       // 心跳包发送时间间隔
        public string Content { get; set; }    // 心跳包内容
    }

    public class WebServerStruct
    {
    }
}
