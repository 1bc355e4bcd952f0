/*
 * Drives the device protocol through one UdpHelper, which binds the host IP on port 1902 and sends
 * to port 1901. Searching sends the ASCII search string and turns the first reply into a device
 * list. Reading parameters sends two MAC-keyed requests and parses their replies. Writing patches
 * fields into a stored reply, sets the first bytes to FE 01, recomputes an inner and then an outer
 * CRC, and checks the reply's last byte. So writes need the ParamBuffer that GetDeviceParam
 * filled, and Restart needs the ParamBytes kept from the search.
 */
using Soltedex.Udp.PA_Basic_para;
using Soltedex.Udp.PA_Modbus_para;
using System;
using System.Collections.Generic;
using System.Text;

namespace Soltedex.Udp
{
    /// <summary>
    ///  UDP 业务类
    /// </summary>
    public class UdpBusiness
    {

        /// <summary>
        /// 搜索设备功能
        /// 请求码 版本： "www.cdebyte.comwww.cdebyte.com"
        /// </summary>
        internal const string SearchCommand = "www.cdebyte.comwww.cdebyte.com";
        /// <summary>
        /// Local port the helper binds, where replies arrive.
        /// </summary>
        private const int HostPort = 1902;
        /// <summary>
        /// Port every command is sent to.
        /// </summary>
        private const int DevicePort = 1901;
        private readonly UdpHelper udpHelper;


        /// <summary>
        /// The helper constructor closes any socket left in the shared static field, then Init
        /// binds a new one; if the IP cannot be parsed or bound, Init throws
        /// InvalidOperationException.
        /// </summary>
        public UdpBusiness(string HostIP)
        {
            udpHelper = new UdpHelper(HostIP, HostPort, DevicePort);
            udpHelper.Init();
        }

        /// <summary>
        /// 用召唤码搜索附近的设备
        /// </summary>
        public void GetDeviceInfo(out List<DeviceInfo> deviceInfos)
        {

            byte[] cmdBytes = Encoding.ASCII.GetBytes(SearchCommand);
            // Only the first reply within 5 seconds is parsed, so each call adds at most one
            // device, while devices from earlier calls stay in the helper's static list.
            ResultDto resultDto = udpHelper.SendCommandAndReceive(cmdBytes, 5000);
            // Null when the reply is too short, has the wrong header or fails to parse; otherwise
            // it is the helper's shared list itself.
            deviceInfos = udpHelper.ParseDeviceResponse(resultDto.responseData, resultDto.remoteEndPoint.Address.ToString());

        }


        /// <summary>
        ///  获取设备的信息
        ///  请求设备基本参数设置
        /// 
        /// 请求码是：FE 00 MAC 00 00
        /// 
        /// 设备模块会返回一个基本参数的报文（包括MAC）
        /// 响应码有两种 FE 0E 或者 FD 0E，前0E表示请求成功，后0E表示请求失败
        /// </summary>
        public void GetDeviceParam(DeviceInfo deviceInfo, out BasicParameter basicParameter, out ModbusParameter modbusParameter)
        {

            // The request is FE 00, then the MAC bytes, then two selector bytes; with a 6-byte MAC
            // it is 10 bytes long.
            byte[] sendCmdHeader = new byte[2 + deviceInfo.MacBytes.Length + 2];
            sendCmdHeader[0] = 0xFE;
            sendCmdHeader[1] = 0x00;
            Array.Copy(deviceInfo.MacBytes, 0, sendCmdHeader, 2, deviceInfo.MacBytes.Length);
            sendCmdHeader[2 + deviceInfo.MacBytes.Length] = 0x00;
            // A final 00 asks for basic parameters; the same array is reused below with 01 to ask
            // for Modbus parameters.
            sendCmdHeader[2 + deviceInfo.MacBytes.Length + 1] = 0x00;

            ResultDto resultDto = udpHelper.SendCommandAndReceive(sendCmdHeader, 5000);
            // Parse throws on a short reply or a CRC mismatch, and then the Modbus request is
            // never sent.
            basicParameter = BasicParamParser.Parse(resultDto.responseData);
            basicParameter.ParamBuffer = resultDto.responseData;

            sendCmdHeader[2 + deviceInfo.MacBytes.Length + 1] = 0x01;
          
            resultDto = udpHelper.SendCommandAndReceive(sendCmdHeader, 5000);

            modbusParameter = ModbusParamParser.Parse(resultDto.responseData);
            modbusParameter.ParamBuffer = resultDto.responseData;
          
        }

        /// <summary>
        /// 设置设备的基本参数
        /// </summary>
        /// <param name="basicParameter"></param>
        public void SetBasicParam(BasicParameter basicParameter)
        {

            // Patches the stored reply array directly, so bytes not written here keep the device's
            // values, and the BasicParameter's buffer changes even if the send fails.
            byte[] buffer = basicParameter.ParamBuffer;

            // Offset 14 in the buffer is offset 2 of the checksummed body, where the parser reads
            // PtclType, then PtclAddressFilter.
            buffer[14] = basicParameter.Func.PtclType;
            buffer[15] = basicParameter.Func.PtclAddressFilter;

            // Packet offset 28 matches body offset 16, where the parser starts the network block.
            int pos = 28;

            string[] ipParts = basicParameter.NetBasic.IpAddress.Split('.');
            byte[] ipBytes = ConvertToByteArray(ipParts);
            // Only four bytes are copied; fewer than four dot-separated parts makes Array.Copy
            // throw.
            Array.Copy(ipBytes, 0, buffer, pos, 4);
            pos += 4;

            string[] gateways = basicParameter.NetBasic.Gateway.Split('.');
            byte[] gatewayBytes = ConvertToByteArray(gateways);
            Array.Copy(gatewayBytes, 0, buffer, pos, 4);
            pos += 4;


            string[] subnetMasks = basicParameter.NetBasic.SubnetMask.Split('.');
            byte[] subnetMaskBytes = ConvertToByteArray(subnetMasks);
            Array.Copy(subnetMaskBytes, 0, buffer, pos, 4);      
            pos += 4;

            string[] dnsParts = basicParameter.NetBasic.Dns.Split('.');
            byte[] dnsBytes=ConvertToByteArray(dnsParts);

            Array.Copy(dnsBytes, 0, buffer, pos, 4);

            pos += 4;

            Console.WriteLine(bytesToHexStr(dnsBytes,4));

            // A zero-filled 124-byte field, so a shorter destination is padded with NULs that the
            // parser trims. Under ASCII encoding, non-ASCII characters become '?', and a string
            // longer than 124 bytes makes the copy throw.
            byte[] urlBytes = CreateWithLength(124);

            byte[] destinationurls = Encoding.ASCII.GetBytes(basicParameter.NetBasic.DesIpOrDomain);

            Array.Copy(destinationurls, 0,urlBytes, 0, destinationurls.Length);

            // Fills packet offsets 44–167; bytes 168–172, the rest of the parser's 129-byte read,
            // keep their received values.
            Array.Copy(urlBytes, 0, buffer, pos, urlBytes.Length);

            pos += urlBytes.Length;
            Console.WriteLine($"工作模式坐标：{pos}");
            // Uses the fixed offset 173 (44 + 129) where the parser reads the mode, not pos, which
            // is 168 at this point.
            buffer[173] = (byte)basicParameter.NetBasic.WorkMode;

            pos += 1;


            // ConvertToBytes puts the port in the last two of four bytes; on a little-endian host,
            // 8016 gives 00 00 50 1F, which ConvertToDecimal reads back as 8016.
            byte[] destinationPortBytes = ConvertToBytes(basicParameter.NetBasic.DestinationPort);

            Array.Copy(destinationPortBytes, 0, buffer, 174, destinationPortBytes.Length);


            byte[] localPortBytes=ConvertToBytes(basicParameter.NetBasic.LocalPort);

            Array.Copy(localPortBytes, 0,buffer, 178 , localPortBytes.Length);


            // FE 01 replaces the reply's first two bytes to make the packet a write.
            buffer[0] = 0xFE;
            buffer[1] = 0x01;


            // The inner CRC covers bytes 14 to the end and is stored at 12–13. It must be computed
            // first, because the outer CRC covers bytes 12–13.
            byte[] cmdBody = new byte[buffer.Length - 14];

            Array.Copy(buffer, 14, cmdBody, 0, cmdBody.Length);

            ushort crc = Crc16Modbus.Calculate(cmdBody);
            byte[] crcBytes = BitConverter.GetBytes(crc);

            Array.Copy(crcBytes, 0, buffer, 12, 2);


            byte[] crcBody = new byte[buffer.Length - 12];

            Array.Copy(buffer, 12, crcBody, 0, crcBody.Length);


            // The outer CRC covers bytes 12 onward and is stored at 10–11, the same range and
            // place Parse checks.
            ushort outerCrc = Crc16Modbus.Calculate(crcBody);
            byte[] outerCrcBytes = BitConverter.GetBytes(outerCrc);

            Array.Copy(outerCrcBytes, 0, buffer, 10, 2);

            Console.WriteLine("配置报文:" +bytesToHexStr(buffer, buffer.Length));


            ResultDto resultDto = udpHelper.SendCommandAndReceive(buffer, 5000);
            
         
            // Success means the reply's last byte is 01; any other value throws.
            if (resultDto.responseData[resultDto.responseData.Length - 1] != 0x01)
            {
                throw new InvalidOperationException("设备模块参数配置失败");
            }

        }


        public void SetModbusParam(ModbusParameter modbusParameter)
        {

            // Same in-place scheme as SetBasicParam, applied to the stored Modbus reply.
            byte[] param = modbusParameter.ParamBuffer;

            // Fields go back where the parser reads them: byte 14 is body offset 2, after the CRC.
            Array.Copy(BitConverter.GetBytes(modbusParameter.RtuOutTimes), 0, param, 14, 2);
            Array.Copy(BitConverter.GetBytes(modbusParameter.AutoRunTimes), 0, param, 16, 2);
            param[18] = (byte)modbusParameter.ModbusMode;
            param[19] = modbusParameter.StoreTimes;
            // Buffer.BlockCopy reads the 50×6 array in row-major order, filling packet offsets
            // 20–319 exactly as the parser read them.
            Buffer.BlockCopy(modbusParameter.StoreCode, 0, param, 20, 300);

            param[0] = 0xFE;
            param[1] = 0x01;
          

            // The inner CRC over bytes 14 onward, stored at 12–13, has to come before the outer
            // CRC over bytes 12 onward, or the outer value would cover the old inner one.
            byte[] cmdBody = new byte[param.Length - 14];

            Array.Copy(param, 14, cmdBody, 0, cmdBody.Length);

            ushort crc = Crc16Modbus.Calculate(cmdBody);
            byte[] crcBytes = BitConverter.GetBytes(crc);

              Array.Copy(crcBytes, 0, param, 12, 2);
            Console.WriteLine("CRC计算:" + bytesToHexStr(cmdBody, cmdBody.Length));


            byte[] crcBody = new byte[param.Length - 12];

            Array.Copy(param, 12, crcBody, 0, crcBody.Length);


            ushort outerCrc = Crc16Modbus.Calculate(crcBody);
             byte[] outerCrcBytes = BitConverter.GetBytes(outerCrc);

            Array.Copy(outerCrcBytes, 0, param,10 , 2);

            Console.WriteLine("CRC计算:" + bytesToHexStr(crcBody, crcBody.Length));

            Console.WriteLine("配置报文:" + bytesToHexStr(param, param.Length));


            ResultDto resultDto = udpHelper.SendCommandAndReceive(param, 5000);

            if (resultDto.responseData[resultDto.responseData.Length - 1] != 0x01)
            {
                throw new InvalidOperationException("Modbus参数配置失败");
            }

        }

        /// <summary>
        ///  设备重启
        /// </summary>
        /// <param name="deviceInfo"></param>
        public void Restart(DeviceInfo deviceInfo)
        {
            // Reuses the stored search reply, with the MAC at bytes 2–7, and overwrites its first
            // two bytes with FE 03; the DeviceInfo array stays changed afterwards.
            deviceInfo.ParamBytes[0] = 0xFE;
            deviceInfo.ParamBytes[1] = 0x03;

            ResultDto resultDto = udpHelper.SendCommandAndReceive(deviceInfo.ParamBytes, 5000);

            // Only a reply starting FD 03 counts as success.
            if (resultDto.responseData[0] != 0xFD || resultDto.responseData[1] != 0x03)
            {
                throw new InvalidOperationException("设备重启失败");
            }

        }

        /// <summary>
        /// Joins uppercase two-digit hex with no separators; for example, {0x0A, 0xFF} gives
        /// "0AFF". A null array yields an empty string.
        /// </summary>
        public  string bytesToHexStr(byte[] bytes, int iLen)
        {
            string strHex = "";
            if (bytes != null)
            {
                for (int i = 0; i < iLen; i++)
                {
                    //X 表示十六进制 2 表示存储宽度
                    strHex += bytes[i].ToString("X2");
                }
            }
            return strHex;
        }


        public static byte[] ConvertToByteArray(string[] decimalStrings)
        {
            if (decimalStrings == null)
                throw new ArgumentNullException(nameof(decimalStrings), "输入数组不能为null");

            byte[] result = new byte[decimalStrings.Length];

            for (int i = 0; i < decimalStrings.Length; i++)
            {
                string current = decimalStrings[i];

                if (string.IsNullOrEmpty(current))
                    throw new FormatException($"索引为{i}的元素为空或仅包含空白字符");

                // 转换为整数
                if (!int.TryParse(current, out int value))
                    throw new FormatException($"索引为{i}的元素\"{current}\"不是有效的整数");

                // 检查是否在byte范围内
                if (value < 0 || value > 255)
                    throw new OverflowException($"索引为{i}的元素\"{current}\"超出字节范围（必须是0-255之间的整数）");

                result[i] = (byte)value;
            }

            return result;

        }
        /// <summary>
        /// 创建指定长度的Byte数组
        /// </summary>
        /// <param name="length">数组长度</param>
        /// <returns>新创建的Byte数组</returns>
        /// <exception cref="ArgumentOutOfRangeException">当长度为负数时抛出</exception>
        public static byte[] CreateWithLength(int length)
        {
            if (length < 0)
                throw new ArgumentOutOfRangeException(nameof(length), "长度不能为负数");

            return new byte[length];
        }

        /// <summary>
        /// The two leading bytes are always zero, and the order of the last two follows the host
        /// byte order.
        /// </summary>
        public static byte[] ConvertToBytes(int value)
        {
            // 检查输入是否在ushort范围内
            if (value < 0 || value > ushort.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(value), "值必须在0到65535之间");

            // 将int转换为ushort
            ushort unsignedValue = (ushort)value;

            // 将ushort转换为两个字节（小端序：低位在前）
            byte[] unsignedBytes = BitConverter.GetBytes(unsignedValue);

            // 调整为4字节数组
            return new byte[] { 0x00, 0x00, unsignedBytes[0], unsignedBytes[1] };
        }

        /// <summary>
        /// Ignores bytes 0–1 and reads bytes 2–3 as a host-order ushort, the reverse of
        /// ConvertToBytes.
        /// </summary>
        public static int ConvertToDecimal(byte[] bytes)
        {
            // 检查输入
            if (bytes == null)
                throw new ArgumentNullException(nameof(bytes));

            if (bytes.Length != 4)
                throw new ArgumentException("输入字节数组必须包含4个元素", nameof(bytes));

            // 提取最后两个字节作为ushort的两部分（小端序：低位在前）
            ushort unsignedValue = BitConverter.ToUInt16(new byte[] { bytes[2], bytes[3] }, 0);
          
            return unsignedValue;
        }
    }
}
