// Stand-in for the network serial device, which these machines lack. It is not the device's
// firmware: it answers the library's datagrams on UDP port 1901 from a basic and a Modbus block
// kept in memory, so that a write changes what the next read returns.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Soltedex.Udp.Stubs
{
    public class DeviceStandIn
    {
        public const int Port = 1901;
        public const byte Mark = 0xA5;
        public const byte DeviceId = 0x01;

        private readonly IPAddress _address;
        private readonly byte[] _mac;
        // Index 0 is the basic block, 1 the Modbus block, as the read request's last byte picks.
        private readonly byte[][] _blocks;
        private UdpClient _udpClient;
        private Thread _thread;

        public DeviceStandIn(IPAddress address, byte[] mac)
        {
            _address = address;
            _mac = mac;
            _blocks = new[] { NewBasicBlock(), NewModbusBlock() };
        }

        public void Start()
        {
            _udpClient = new UdpClient(new IPEndPoint(_address, Port));
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
            Console.WriteLine($"Device stand-in {BitConverter.ToString(_mac).Replace("-", ":")} on {_address}:{Port}");
        }

        public void Stop()
        {
            _udpClient.Close();
            _thread.Join();
        }

        private void Serve()
        {
            byte[] search = Encoding.ASCII.GetBytes(UdpBusiness.SearchCommand);
            while (true)
            {
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try
                {
                    data = _udpClient.Receive(ref sender);
                }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }

                byte[] reply = null;
                if (data.SequenceEqual(search))
                    reply = new byte[] { 0xFD, 0x06 }.Concat(_mac).Concat(new[] { Mark, DeviceId }).ToArray();
                else if (data.Length >= 2 && data[0] == 0xFE)
                    reply = Answer(data, data.Length >= 8 && data.Skip(2).Take(6).SequenceEqual(_mac));
                if (reply == null)
                    continue;
                Console.WriteLine($"{sender} {data[0]:X2} {data[1]:X2} ({data.Length} bytes) -> {reply[0]:X2} {reply[1]:X2} ({reply.Length} bytes)");
                _udpClient.Send(reply, reply.Length, sender);
            }
        }

        private byte[] Answer(byte[] data, bool forThisMac)
        {
            switch (data[1])
            {
                case 0x00: // read: the block, with the request's bytes 2..9 in [2..9]
                    if (!forThisMac || data.Length < 10 || data[9] > 1)
                        return null;
                    byte[] block = (byte[])_blocks[data[9]].Clone();
                    block[0] = 0xFE;
                    block[1] = 0x0E;
                    Array.Copy(data, 2, block, 2, 8);
                    return block;
                case 0x01: // write: stored only when it is for this MAC, whole, and its CRCs check
                    bool ok = forThisMac && data.Length >= 10 && data[9] <= 1 && data.Length == _blocks[data[9]].Length
                        && CrcMatches(data, 10) && CrcMatches(data, 12);
                    if (ok)
                        _blocks[data[9]] = (byte[])data.Clone();
                    return new byte[] { 0xFD, 0x01, (byte)(ok ? 0x01 : 0x00) };
                case 0x03: // restart
                    return forThisMac ? new byte[] { 0xFD, 0x03 } : null;
                default:
                    return null;
            }
        }

        // The CRC stored low byte first at offset covers the bytes from offset + 2 to the end.
        private static ushort CrcAfter(byte[] block, int offset)
        {
            return Crc16Modbus.Calculate(block.Skip(offset + 2).ToArray());
        }

        private static bool CrcMatches(byte[] block, int offset)
        {
            return BitConverter.ToUInt16(block, offset) == CrcAfter(block, offset);
        }

        // The inner CRC first: the outer one at 10 covers it.
        private static void SetCrcs(byte[] block)
        {
            BitConverter.GetBytes(CrcAfter(block, 12)).CopyTo(block, 12);
            BitConverter.GetBytes(CrcAfter(block, 10)).CopyTo(block, 10);
        }

        private static byte[] NewBasicBlock()
        {
            byte[] block = new byte[182];
            block[14] = 0x01; // protocol type
            new byte[] { 192, 168, 4, 101, 192, 168, 4, 1, 255, 255, 255, 0, 192, 168, 4, 1 }.CopyTo(block, 28);
            Encoding.ASCII.GetBytes("192.168.4.100").CopyTo(block, 44);
            block[173] = 0x00; // work mode TCPC
            new byte[] { 0, 0, 0xB8, 0x22 }.CopyTo(block, 174); // destination port 8888
            new byte[] { 0, 0, 0xF6, 0x01 }.CopyTo(block, 178); // local port 502
            SetCrcs(block);
            return block;
        }

        private static byte[] NewModbusBlock()
        {
            byte[] block = new byte[320];
            BitConverter.GetBytes((ushort)200).CopyTo(block, 14); // RtuOutTimes
            BitConverter.GetBytes((ushort)1000).CopyTo(block, 16); // AutoRunTimes
            block[18] = 0x01; // mode: simple protocol conversion
            block[19] = 10; // StoreTimes
            for (int i = 0; i < 50; i++)
                new byte[] { 0x01, 0x03, 0x00, (byte)i, 0x00, 0x01 }.CopyTo(block, 20 + 6 * i);
            SetCrcs(block);
            return block;
        }
    }
}
