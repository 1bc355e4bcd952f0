/*
 * Checks a Modbus-parameter reply and reads it into a ModbusParameter. It first runs the same
 * outer CRC-16/Modbus check as the basic parser over bytes 12 onward. It then reads the
 * checksummed body sequentially from its start: a 2-byte inner CRC, two 2-byte times, a mode byte,
 * a count byte and a 50×6 table. Those 308 bytes end at packet offset 320, which matches the
 * minimum length checked.
 */
using System;
using System.IO;

namespace Soltedex.Udp.PA_Modbus_para
{
    /// <summary>
    /// Modbus配置参数解析类
    /// </summary>
    public class ModbusParamParser
    {
        /// <summary>
        /// 解析Modbus配置参数
        /// </summary>
        public static ModbusParameter Parse(byte[] udpData)
        {
            // 验证数据长度
            if (udpData == null || udpData.Length < 320)
            {
                throw new ArgumentException("无效的UDP数据，长度不足");
            }

            // 提取CRC校验范围数据
            byte[] crcData = new byte[udpData.Length - 12];
            Array.Copy(udpData, 12, crcData, 0, crcData.Length);

            // 获取报文中的CRC值并验证
            ushort receivedCrc = BitConverter.ToUInt16(udpData, 10);
            ushort calculatedCrc = Crc16Modbus.Calculate(crcData);
            if (calculatedCrc != receivedCrc)
            {
                throw new ArgumentException($"CRC校验失败，预期0x{receivedCrc:X4}，实际0x{calculatedCrc:X4}");
            }
          
            using (MemoryStream ms = new MemoryStream(crcData))
            using (BinaryReader br = new BinaryReader(ms))

            {

                // Initializers run top to bottom, so their order is the read order; moving one
                // shifts every field after it.
                ModbusParameter modbusParameter = new ModbusParameter
                {
                    Crc = BitConverter.ToUInt16(br.ReadBytes(2), 0),
                    RtuOutTimes = BitConverter.ToUInt16(br.ReadBytes(2), 0),
                    AutoRunTimes = BitConverter.ToUInt16(br.ReadBytes(2), 0),
                    ModbusMode = (ModbusMode)br.ReadByte(),
                    StoreTimes = br.ReadByte(),
                    StoreCode = ReadStoreCode(br)
                };

                return modbusParameter;

            }

        }

        /// <summary>
        /// 读取存储代码数组
        /// </summary>
        private static byte[,] ReadStoreCode(BinaryReader br)
        {
            byte[,] storeCode = new byte[50, 6];
            for (int i = 0; i < 50; i++)
            {
                byte[] temp = br.ReadBytes(6);
                for( int j=0;j<6;j++) 
                {
                    storeCode[i,j] = temp[j];
                }
            }
            return storeCode;
        }

    }

}
