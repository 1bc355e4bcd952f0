/*
 * Checks the CRC-16/MODBUS routine against the standard check value for the ASCII digits 1 to 9.
 * It also checks that each block parser throws ArgumentException both on a reply that is too short
 * and on a full-length, all-zero reply whose stored CRC does not match.
 */
using System;
using System.Text;
using Soltedex.Udp.PA_Basic_para;
using Soltedex.Udp.PA_Modbus_para;
using Xunit;

namespace Soltedex.Udp.Tests
{
    /// <summary>
    /// The checksum and the parsers' refusals that every read and write rests on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void Crc16ModbusGivesTheStandardCheckValue()
        {
            Assert.Equal(0x4B37, Crc16Modbus.Calculate(Encoding.ASCII.GetBytes("123456789")));
        }

        [Fact]
        public void BasicParserRefusesShortReplyAndWrongCrc()
        {
            Assert.Throws<ArgumentException>(() => BasicParamParser.Parse(new byte[166]));
            Assert.Throws<ArgumentException>(() => BasicParamParser.Parse(new byte[182]));
        }

        [Fact]
        public void ModbusParserRefusesShortReplyAndWrongCrc()
        {
            // 319 is one byte short of the Modbus block's 320.
            Assert.Throws<ArgumentException>(() => ModbusParamParser.Parse(new byte[319]));
            Assert.Throws<ArgumentException>(() => ModbusParamParser.Parse(new byte[320]));
        }
    }
}
