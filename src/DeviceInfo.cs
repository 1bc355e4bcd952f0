/*
 * Record of one device found by a search: its MAC as text and bytes, identifier, id, sender IP and
 * the whole reply.
 */
namespace Soltedex.Udp
{
   public class DeviceInfo
    {
        public string MacAddress { get; set; }
        public string Identifier { get; set; }
        public ushort DeviceId { get; set; }
        public string IpAddress { get; set; }

        public byte[] MacBytes { get; set; }

        public byte[] ParamBytes { get; set; }

    }
}
