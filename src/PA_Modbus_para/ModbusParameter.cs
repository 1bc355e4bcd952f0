/*
 * Holds the Modbus settings read by ModbusParamParser and written back by
 * UdpBusiness.SetModbusParam, together with the raw reply they came from. ModbusModeDescription
 * maps the mode byte to a Chinese label, and for bytes outside the enum it falls back to showing
 * the number.
 */
namespace Soltedex.Udp.PA_Modbus_para
{
    public class ModbusParameter 
    {
        /// <summary>
        /// The inner CRC as received; SetModbusParam computes a new one instead of using this
        /// value.
        /// </summary>
        public ushort Crc;
        public ushort RtuOutTimes;
        public ushort AutoRunTimes;
        public ModbusMode ModbusMode;
        public byte StoreTimes;

        public byte[] ParamBuffer { get; set; }

        /// <summary>
        /// 50 rows of 6 bytes. SetModbusParam copies it as 300 contiguous bytes, so it must keep
        /// the 50×6 shape.
        /// </summary>
        public byte[,] StoreCode;

        public string ModbusModeDescription
        {
            get
            {
                switch (ModbusMode)
                {
                    case ModbusMode.MOD_NONE:
                        return "不开启";

                    case ModbusMode.MOD_SIMPLE:
                        return "简单协议转换";

                    case ModbusMode.MOD_MULITHOST:
                        return "多主机";

                    case ModbusMode.MOD_STORE:
                        return "存储型";

                    case ModbusMode.MOD_CONFIG:
                        return "配置型";
                    case ModbusMode.MOD_AUTO_UPDATE:
                        return "自动上传";



                    default:
                        // For example, a mode byte of 9 gives the unknown-mode text ending in
                        // "(9)".
                        return $"未知模式({(byte)ModbusMode})";

                }
            }
        }
    }

    /// <summary>
    /// Modbus 工作模式
    /// </summary>
    public enum ModbusMode : byte
    {
        MOD_NONE = 0,         // 不开启
        MOD_SIMPLE = 1,       // 简单协议转换
        MOD_MULITHOST = 2,    // 多主机
        MOD_STORE = 3,        // 存储型
        MOD_CONFIG = 4,       // 配置型
        MOD_AUTO_UPDATE = 5   // 自动上传
    }
}
