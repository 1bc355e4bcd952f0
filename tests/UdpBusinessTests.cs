using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Soltedex.Udp.Stubs;
using Soltedex.Udp.PA_Basic_para;
using Soltedex.Udp.PA_Modbus_para;
using Xunit;

// The host and device ports are fixed, so no two tests may use the socket at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Soltedex.Udp.Tests
{
    /// <summary>
    /// One test for each call of UdpBusiness, against a fresh device stand-in on 127.0.0.1.
    /// </summary>
    public class UdpBusinessTests : IDisposable
    {
        private const string Mac = "02:00:00:00:00:01";
        private readonly DeviceStandIn device =
            new DeviceStandIn(IPAddress.Loopback, new byte[] { 2, 0, 0, 0, 0, 1 });
        private readonly UdpBusiness business;

        public UdpBusinessTests()
        {
            // Points the static device address at loopback, where the device below binds.
            UdpHelper.DeviceAddress = IPAddress.Loopback;
            device.Start();
            business = new UdpBusiness("127.0.0.1");
        }

        /// <summary>
        /// Closes the device's socket, which ends its receive loop, then waits for its thread.
        /// </summary>
        public void Dispose() => device.Stop();

        private DeviceInfo Search()
        {
            business.GetDeviceInfo(out var deviceInfos);
            // Single throws if the search found no device with this MAC or found it more than
            // once.
            return deviceInfos.Single(d => d.MacAddress == Mac);
        }

        [Fact]
        public void SearchFindsTheDevice()
        {
            // Another helper shares the host socket; its Dispose must leave the socket open.
            using (UdpHelper other = new UdpHelper("127.0.0.1", 1902, 1901)) { other.Init(); }
            DeviceInfo found = Search();
            Assert.Equal(new byte[] { 2, 0, 0, 0, 0, 1 }, found.MacBytes);
            // The identifier is the device's mark byte A5 as hex text, and the IP is the address
            // the reply came from.
            Assert.Equal("0xA5", found.Identifier);
            Assert.Equal(1, found.DeviceId);
            Assert.Equal("127.0.0.1", found.IpAddress);
        }

        [Fact]
        public void ReadGivesBothBlocks()
        {
            business.GetDeviceParam(Search(), out BasicParameter basic, out ModbusParameter modbus);
            Assert.Equal(1, basic.Func.PtclType);
            Assert.Equal("192.168.4.101", basic.NetBasic.IpAddress);
            Assert.Equal("192.168.4.1", basic.NetBasic.Gateway);
            Assert.Equal("255.255.255.0", basic.NetBasic.SubnetMask);
            Assert.Equal("192.168.4.100", basic.NetBasic.DesIpOrDomain);
            Assert.Equal(WorkMode.TCPC, basic.NetBasic.WorkMode);
            // Expected values come from the block the device builds at start: bytes B8 22 at
            // offset 176, read low byte first, give 0x22B8 = 8888, and F6 01 at 180 give 0x01F6 =
            // 502.
            Assert.Equal(8888, basic.NetBasic.DestinationPort);
            Assert.Equal(502, basic.NetBasic.LocalPort);
            Assert.Equal(200, modbus.RtuOutTimes);
            Assert.Equal(1000, modbus.AutoRunTimes);
            Assert.Equal("简单协议转换", modbus.ModbusModeDescription);
            Assert.Equal(10, modbus.StoreTimes);
            // The device fills store row i with 01 03 00 i 00 01, so element 3 of row 49 is 49.
            Assert.Equal(49, modbus.StoreCode[49, 3]);
        }

        [Fact]
        public void WriteBasicChangesTheNextRead()
        {
            DeviceInfo found = Search();
            business.GetDeviceParam(found, out BasicParameter basic, out _);
            basic.NetBasic.IpAddress = "10.1.2.3";
            basic.NetBasic.DesIpOrDomain = "example.org";
            basic.NetBasic.WorkMode = WorkMode.UDPS;
            basic.NetBasic.LocalPort = 4196;
            basic.ParamBuffer[170] = 0x41; // past the 124 address bytes that a write covers
            // The device stores a write only when its length and both CRCs check, so this write
            // must send a whole block with CRCs that match the changed fields.
            business.SetBasicParam(basic);

            business.GetDeviceParam(found, out basic, out _);
            // The byte set at 170 must not show up in DesIpOrDomain, and the untouched destination
            // port must keep its 8888.
            Assert.Equal("10.1.2.3", basic.NetBasic.IpAddress);
            Assert.Equal("example.org", basic.NetBasic.DesIpOrDomain);
            Assert.Equal(WorkMode.UDPS, basic.NetBasic.WorkMode);
            Assert.Equal(4196, basic.NetBasic.LocalPort);
            Assert.Equal(8888, basic.NetBasic.DestinationPort);
            // Writing the block back just as it was read must also succeed.
            business.SetBasicParam(basic);
        }

        [Fact]
        public void WriteModbusChangesTheNextRead()
        {
            DeviceInfo found = Search();
            business.GetDeviceParam(found, out _, out ModbusParameter modbus);
            // Every changed field, down to the last store row, must survive the write and the next
            // read.
            modbus.ModbusMode = ModbusMode.MOD_STORE;
            modbus.RtuOutTimes = 300;
            modbus.AutoRunTimes = 2000;
            modbus.StoreTimes = 20;
            modbus.StoreCode[49, 3] = 7;
            business.SetModbusParam(modbus);

            business.GetDeviceParam(found, out _, out modbus);
            Assert.Equal(ModbusMode.MOD_STORE, modbus.ModbusMode);
            Assert.Equal(300, modbus.RtuOutTimes);
            Assert.Equal(2000, modbus.AutoRunTimes);
            Assert.Equal(20, modbus.StoreTimes);
            Assert.Equal(7, modbus.StoreCode[49, 3]);
        }

        [Fact]
        public void RestartSucceeds()
        {
            // Passes when the device's FD 03 answer comes back and no exception is thrown.
            business.Restart(Search());
        }

        [Fact]
        public void RefusedWritesThrow()
        {
            DeviceInfo found = Search();
            business.GetDeviceParam(found, out BasicParameter basic, out ModbusParameter modbus);
            // Another MAC in the written block: the device stores nothing and answers 00.
            basic.ParamBuffer[2] = 0x7E;
            modbus.ParamBuffer[2] = 0x7E;
            // The device answers FD 01 00 to a write not meant for its MAC, and each call must
            // turn that into InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => business.SetBasicParam(basic));
            Assert.Throws<InvalidOperationException>(() => business.SetModbusParam(modbus));
        }

        [Fact]
        public void BadAddressTextThrowsBeforeSending()
        {
            DeviceInfo found = Search();
            business.GetDeviceParam(found, out BasicParameter basic, out _);
            // Three parts do not make an IPv4 address.
            basic.NetBasic.Gateway = "10.0.0";
            Assert.Throws<ArgumentException>(() => business.SetBasicParam(basic));

            // The device still holds its first gateway, so nothing of the refused write was
            // stored.
            business.GetDeviceParam(found, out basic, out _);
            Assert.Equal("192.168.4.1", basic.NetBasic.Gateway);
        }
    }

    /// <summary>
    /// Error paths of the host end, with no device listening.
    /// </summary>
    public class HostTests
    {
        [Fact]
        public void BadHostIpOrHeldPortThrows()
        {
            // A host text that does not parse as an IP must fail in the constructor.
            Assert.Throws<InvalidOperationException>(() => new UdpBusiness("not-an-ip"));

            new UdpHelper("127.0.0.1", 1902, 1901).Dispose(); // frees the port earlier tests hold
            // Holding port 1902 makes the host socket's bind fail, which must also come out as
            // InvalidOperationException.
            using (new UdpClient(new IPEndPoint(IPAddress.Loopback, 1902)))
            {
                Assert.Throws<InvalidOperationException>(() => new UdpBusiness("127.0.0.1"));
            }
        }

        [Fact]
        public void NoReplyEndsInTimeout()
        {
            UdpHelper.DeviceAddress = IPAddress.Loopback;
            // No device listens in this class, so the request gets no answer, and the call with a
            // wait of 300 must end in TimeoutException.
            UdpHelper helper = new UdpHelper("127.0.0.1", 1902, 1901);
            helper.Init();
            Assert.Throws<TimeoutException>(() => helper.SendCommandAndReceive(new byte[] { 0xFE, 0x03 }, 300));
        }

        [Fact]
        public void SearchReplyParsing()
        {
            UdpHelper helper = new UdpHelper("127.0.0.1", 1902, 1901);
            // Laid out as the device's search reply: FD 06, six MAC bytes, the identifier, then
            // the device id.
            byte[] reply = { 0xFD, 0x06, 2, 0, 0, 0, 0, 0x99, 0x10, 0x07 };
            // Nine bytes is one short, and a second byte of 07 does not mark a search reply, so
            // both give null.
            Assert.Null(helper.ParseDeviceResponse(reply.Take(9).ToArray(), "127.0.0.2"));
            Assert.Null(helper.ParseDeviceResponse(new byte[] { 0xFD, 0x07 }.Concat(reply.Skip(2)).ToArray(), "127.0.0.2"));

            // Seeing the same MAC again from another address leaves a single entry for it, now
            // holding the later address.
            helper.ParseDeviceResponse(reply, "127.0.0.2");
            var devices = helper.ParseDeviceResponse(reply, "127.0.0.3");
            DeviceInfo device = Assert.Single(devices, d => d.MacAddress == "02:00:00:00:00:99");
            Assert.Equal("127.0.0.3", device.IpAddress);
            // The identifier is the byte 0x10 as hex text, and DeviceId is the last byte, 7.
            Assert.Equal("0x10", device.Identifier);
            Assert.Equal(7, device.DeviceId);
        }
    }
}
