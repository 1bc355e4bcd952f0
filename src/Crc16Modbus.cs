namespace Soltedex.Udp
{
    /// <summary>
    /// CRC-16/MODBUS: initial FFFF, reflected polynomial A001, no final xor.
    /// </summary>
    public static class Crc16Modbus
    {
        public static ushort Calculate(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }
}
