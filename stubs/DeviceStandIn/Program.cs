// Stand-in for the network serial device: starts DeviceStandIn and answers until it is stopped.
// Arguments: the address to bind (127.0.0.1 if none) and the MAC (02:00:00:00:00:01 if none).
using System;
using System.Linq;
using System.Net;
using System.Threading;

namespace Soltedex.Udp.Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            IPAddress address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            string mac = args.Length > 1 ? args[1] : "02:00:00:00:00:01";
            byte[] macBytes = mac.Split(':', '-').Select(part => Convert.ToByte(part, 16)).ToArray();
            new DeviceStandIn(address, macBytes).Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
