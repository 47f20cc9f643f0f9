/*
 * Checks frame builders against fixed values: the CRC16 of a Modbus read request, taken from both
 * an array and a List, and FormatCommand's framing of "DI".
 */
using PLC.Communication.DisController;
using PLC.Communication.Modbus;
using Xunit;

namespace PLC.Tests
{
    public class FrameTests
    {
        [Fact]
        public void Crc16OfAKnownModbusFrame()
        {
            byte[] frame = { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01 };
            Assert.Equal(new byte[] { 0x84, 0x0A }, ModbusRTU.CRC16(frame));
            Assert.Equal(new byte[] { 0x84, 0x0A }, ModbusRTU.CRC16(new System.Collections.Generic.List<byte>(frame)));
        }

        [Fact]
        public void FormatCommandFramesLengthCommandAndSum()
        {
            Assert.Equal("\x02" + "02DI11" + "\x03", ML808GX.FormatCommand("DI"));
        }
    }
}
