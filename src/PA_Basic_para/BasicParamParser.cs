/*
 * Checks a basic-parameter reply from the device and reads selected fields into a BasicParameter.
 * Parse requires at least 167 bytes. It then compares a CRC-16/Modbus over every byte from offset
 * 12 onward with the value stored at offsets 10–11. After that it reads the function bytes and the
 * network block from the checksummed body at fixed offsets. ParseNetBasic reads sequentially from
 * wherever the reader stands, so the position Parse sets just before calling it decides every
 * network field.
 */
using System;
using System.IO;
using System.Text;

namespace Soltedex.Udp.PA_Basic_para
{
    public class BasicParamParser
    {
        /// <summary>
        /// 设备结构体解析类
        /// </summary>
        /// 
        public static BasicParameter Parse(byte[] udpData)
        {
            // 验证数据长度
            if (udpData == null || udpData.Length < 167)
            {
                throw new ArgumentException("无效的UDP数据，长度不足");
            }

            // 提取CRC校验范围数据
            byte[] crcData = new byte[udpData.Length - 12];
            // Bytes 0–11, including the stored CRC at 10–11, stay outside the checksummed body.
            Array.Copy(udpData, 12, crcData, 0, crcData.Length);

            // 获取报文中的CRC值并验证
            ushort receivedCrc = BitConverter.ToUInt16(udpData, 10);
            ushort calculatedCrc = Crc16Modbus.Calculate(crcData);
            if (calculatedCrc != receivedCrc)
            {
                throw new ArgumentException($"CRC校验失败，预期0x{receivedCrc:X4}，实际0x{calculatedCrc:X4}");
            }
          

            BasicParameter basicParameter = new BasicParameter();
           
            using (MemoryStream ms = new MemoryStream(crcData))
            using (BinaryReader br = new BinaryReader(ms))
            {
                // Body offset 2 equals packet offset 14.
                ms.Position = 2;

                basicParameter.Func = new FuncStruct
                {
                    PtclType = br.ReadByte(),
                    PtclAddressFilter= br.ReadByte(),

                };
                // Body offset 16 is packet offset 28, where the IP address starts; body bytes 4–15
                // are skipped.
                ms.Position = 16;

             
                basicParameter.NetBasic = ParseNetBasic(br);


            }

            return basicParameter;
        }

      
        /// <summary>
        /// Reads 154 bytes in fixed order: four 4-byte addresses, 129 destination bytes, one
        /// work-mode byte and two 4-byte ports.
        /// </summary>
        private static NetBasicStruct ParseNetBasic(BinaryReader br)
        {
            byte[] ip = br.ReadBytes(4);
            byte[] gateway = br.ReadBytes(4);
            byte[] subnetMask = br.ReadBytes(4);
            byte[] dns = br.ReadBytes(4);
            // Read as 129 bytes but written back as 124, so only the first 124 are the address.
            byte[] destinationurls = br.ReadBytes(129);
            // Body offset 161, which is packet offset 173. A byte outside 0–5 still casts to
            // WorkMode without an error.
            byte workMode = br.ReadByte();

            byte[] destinationport = br.ReadBytes(4);

            // Only the last two of the four port bytes count; for example, 00 00 50 1F gives 8016.
            int dstPort = ConvertToDecimal(destinationport);


            byte[] localPort = br.ReadBytes(4);

            int locPort = ConvertToDecimal(localPort);

            

            NetBasicStruct netBasicStruct = new NetBasicStruct();

            netBasicStruct.IpAddress = String.Format("{0}.{1}.{2}.{3}", ip[0], ip[1], ip[2], ip[3]); 
            netBasicStruct.Gateway = String.Format("{0}.{1}.{2}.{3}", gateway[0], gateway[1], gateway[2], gateway[3]);
            netBasicStruct.SubnetMask = String.Format("{0}.{1}.{2}.{3}", subnetMask[0], subnetMask[1], subnetMask[2], subnetMask[3]);
            netBasicStruct.Dns = String.Format("{0}.{1}.{2}.{3}", dns[0], dns[1], dns[2], dns[3]);
            netBasicStruct.DesIpOrDomain = Encoding.ASCII.GetString(destinationurls, 0, 124).TrimEnd('\0');

            netBasicStruct.WorkMode = (WorkMode)workMode;
            // Set to true without reading any byte from the packet.
            netBasicStruct.DhcpEnabled = true;

            netBasicStruct.DestinationPort = (ushort)dstPort;
            netBasicStruct.LocalPort =(ushort)locPort;

         

            return netBasicStruct;
        }
  
        /// <summary>
        /// Ignores bytes 0 and 1 and reads bytes 2–3 as a host-order ushort, so the result is
        /// always in 0–65535.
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
