/*
 * Drives one device from the command line: it searches, reads the basic and Modbus blocks of the
 * first device listed, and, when a third argument is given, sets it as the new device IP. In that
 * case it writes both blocks back, restarts the device and reads the blocks again. The static
 * UdpHelper.DeviceAddress is set before the UdpBusiness is built, and every exchange goes through
 * that one UdpBusiness. Exit code 2 means too few arguments, 1 means no valid reply or any
 * exception, and 0 means success.
 */
using Soltedex.Udp.PA_Basic_para;
using Soltedex.Udp.PA_Modbus_para;
using System;
using System.Collections.Generic;
using System.Net;

namespace Soltedex.Udp.Example
{
    /// <summary>
    /// Runs the library's calls against one device: search, read, and when a new IP is given,
    /// write both blocks, restart and read again.
    /// Arguments: host IP to bind, device address, optional new device IP.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: example <host ip> <device address> [new device ip]");
                // Exit code 2 keeps a usage mistake apart from the 1 of a failed exchange.
                return 2;
            }

            try
            {
                UdpHelper.DeviceAddress = IPAddress.Parse(args[1]);
                UdpBusiness udpBusiness = new UdpBusiness(args[0]);

                udpBusiness.GetDeviceInfo(out List<DeviceInfo> deviceInfos);
                // A null list is what this program takes to mean no valid reply to the search.
                if (deviceInfos == null)
                {
                    Console.WriteLine("No valid reply to the search");
                    return 1;
                }
                foreach (DeviceInfo device in deviceInfos)
                {
                    Console.WriteLine($"Device MAC {device.MacAddress}, identifier {device.Identifier}, id {device.DeviceId}, IP {device.IpAddress}");
                }

                // An empty list makes this index throw, and the catch below turns that into exit
                // code 1.
                DeviceInfo deviceInfo = deviceInfos[0];
                udpBusiness.GetDeviceParam(deviceInfo, out BasicParameter basicParameter, out ModbusParameter modbusParameter);
                PrintParam(basicParameter, modbusParameter);

                if (args.Length > 2)
                {
                    // Only the IP text changes, so the Modbus block goes back exactly as it was
                    // read.
                    basicParameter.NetBasic.IpAddress = args[2];
                    udpBusiness.SetBasicParam(basicParameter);
                    udpBusiness.SetModbusParam(modbusParameter);
                    udpBusiness.Restart(deviceInfo);
                    Console.WriteLine("Written and restarted; read again:");

                    // Reading into the same variables lets the second print show the device's
                    // state after the writes and the restart.
                    udpBusiness.GetDeviceParam(deviceInfo, out basicParameter, out modbusParameter);
                    PrintParam(basicParameter, modbusParameter);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error: {ex.GetType().Name}: {ex.Message}");
                return 1;
            }
        }

        private static void PrintParam(BasicParameter basicParameter, ModbusParameter modbusParameter)
        {
            NetBasicStruct net = basicParameter.NetBasic;
            Console.WriteLine($"IP {net.IpAddress}, gateway {net.Gateway}, mask {net.SubnetMask}, DNS {net.Dns}");
            Console.WriteLine($"Destination {net.DesIpOrDomain}:{net.DestinationPort}, work mode {net.WorkMode}, local port {net.LocalPort}");
            Console.WriteLine($"Modbus mode {modbusParameter.ModbusMode} ({modbusParameter.ModbusModeDescription}), RtuOutTimes {modbusParameter.RtuOutTimes}, AutoRunTimes {modbusParameter.AutoRunTimes}");
        }
    }
}
