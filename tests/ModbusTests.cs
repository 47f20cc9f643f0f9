using System.Collections;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using PLC.Communication.Modbus;
using PLC.Communication.Valve;
using PLC.Communication.Weigh;
using Xunit;

namespace PLC.Tests
{
    /// <summary>
    /// One Modbus stand-in (stubs/modbus_slave.py) for every test of the collection.
    /// </summary>
    public sealed class ModbusSlave : System.IDisposable
    {
        public readonly Device Device = new Device("modbus_slave.py");
        public void Dispose() => Device.Dispose();
    }

    [CollectionDefinition("Modbus")]
    public class ModbusCollection : ICollectionFixture<ModbusSlave> { }

    [Collection("Modbus")]
    public class ModbusTests
    {
        private readonly string Port;
        public ModbusTests(ModbusSlave slave) => Port = slave.Device.Host;

        [Fact]
        public void ReadsReturnWhatTheSlaveHolds()
        {
            using (ModbusRTU bus = new ModbusRTU(Port))
            {
                // The stand-in starts with register A holding A and bit A on when A is odd.
                Assert.Equal(new ushort[] { 0x1000, 0x1001, 0x1002 }, bus.ReadInputRegisters(1, 0x1000, 3));
                Assert.Equal(new ushort[] { 0x300, 0x301 }, bus.ReadHoldingRegisters(7, 0x300, 2));
                BitArray inputs = bus.ReadInputs(1, 0x40, 4);
                // Inputs 0x40 to 0x43: only the odd addresses read on.
                Assert.Equal(new[] { false, true, false, true }, inputs.Cast<bool>().Take(4));
                BitArray coils = bus.ReadCoils(1, 0x301, 9);
                // Nine coils come back in two bytes, so the BitArray holds 16 bits and only the
                // first nine are compared; starting at the odd 0x301, they alternate on and off.
                Assert.Equal(16, coils.Length);
                Assert.Equal(new[] { true, false, true, false, true, false, true, false, true }, coils.Cast<bool>().Take(9));
                Assert.False(bus.Alarm);
            }
        }

        [Fact]
        public void WritesAreReadBack()
        {
            using (ModbusRTU bus = new ModbusRTU(Port))
            {
                bus.WriteSingleCoil(2, 0x200, true);
                Assert.True(bus.ReadCoils(2, 0x200, 1)[0]);
                bool[] ten = { true, true, false, false, true, false, true, true, false, true };
                bus.WriteMultipleCoils(2, 0x210, ten);
                Assert.Equal(ten, bus.ReadCoils(2, 0x210, 10).Cast<bool>().Take(10));
                bus.WriteSingleRegister(2, 0x220, 0xBEEF);
                Assert.Equal(new ushort[] { 0xBEEF }, bus.ReadHoldingRegisters(2, 0x220, 1));
                bus.WriteMultipleRegisters(2, 0x230, new ushort[] { 1, 500, 65535 });
                Assert.Equal(new ushort[] { 1, 500, 65535 }, bus.ReadHoldingRegisters(2, 0x230, 3));
                Assert.False(bus.Alarm);
            }
        }

        [Fact]
        public void EpvPressureSetGetAndZero()
        {
            using (ProportionalValveEPV epv = new ProportionalValveEPV { PortName = Port })
            {
                ushort id = 3, pressure = 4321;
                epv.PressureSet(ref id, ref pressure);
                Assert.Equal(4321, epv.PressureGet(ref id));
                // Clears register 3 first, so reading 1 afterwards shows that ZeroSet wrote it.
                epv.WriteSingleRegister(3, 3, 0);
                epv.ZeroSet(ref id);
                Assert.Equal(new ushort[] { 1 }, epv.ReadHoldingRegisters(3, 3, 1));
                Assert.False(epv.Alm);
            }
        }

        [Fact]
        public void WeighingScaleSetZeroSetsTheChannelsCoil()
        {
            using (ModbusRTU bus = new ModbusRTU(Port))
            {
                bus.WriteSingleCoil(5, 13, false);
                new WeighingScale06(bus).SetZero(5, 2);
                Assert.True(bus.ReadCoils(5, 13, 1)[0]);
                Assert.False(bus.ReadCoils(5, 12, 1)[0]);
            }
        }
    }

    public class ModbusErrorTests
    {
        [Fact]
        public void NoAnswerGivesTheEmptyResult()
        {
            using (Device line = new Device())
            using (ModbusRTU bus = new ModbusRTU(line.Host))
            {
                // With no peer the read times out; registers come back as an empty array and coils
                // as a zero-length BitArray.
                Assert.Empty(bus.ReadHoldingRegisters(1, 0, 1));
                Assert.Equal(0, bus.ReadCoils(1, 0, 1).Length);
            }
        }

        [Fact]
        public void AnotherSlaveOrFunctionSetsAlarm()
        {
            using (Device line = new Device())
            using (SerialPort peer = new SerialPort(line.Far) { ReadTimeout = 3000 })
            using (ModbusRTU bus = new ModbusRTU(line.Host))
            {
                peer.Open();
                foreach (byte[] head in new[] { new byte[] { 2, 3 }, new byte[] { 1, 4 }, new byte[] { 1, 3 } })
                {
                    // Data byte count 2, then register value 0x0009, high byte first.
                    byte[] reply = head.Concat(new byte[] { 2, 0, 9 }).ToArray();
                    // The request is 8 bytes: slave, function, two address bytes, two count bytes
                    // and the CRC.
                    Thread answer = Device.Answer(peer, 8, reply.Concat(ModbusRTU.CRC16(reply)).ToArray());
                    ushort[] values = bus.ReadHoldingRegisters(1, 0, 1);
                    answer.Join();
                    // Only the last reply, from slave 1 with function 3, is the answer.
                    bool right = head[0] == 1 && head[1] == 3;
                    Assert.Equal(right ? new ushort[] { 9 } : new ushort[0], values);
                    // Alarm follows the latest exchange: the wrong slave and the wrong function
                    // set it, and the right reply clears it again.
                    Assert.Equal(!right, bus.Alarm);
                }
                // An exception reply to a coil or an input read.
                foreach (byte function in new byte[] { 1, 2 })
                {
                    // The function code with its high bit set, then exception code 2.
                    byte[] reply = { 1, (byte)(function | 0x80), 2 };
                    Thread answer = Device.Answer(peer, 8, reply.Concat(ModbusRTU.CRC16(reply)).ToArray());
                    BitArray bits = function == 1 ? bus.ReadCoils(1, 0, 8) : bus.ReadInputs(1, 0, 8);
                    answer.Join();
                    Assert.Equal(0, bits.Length);
                    Assert.True(bus.Alarm);
                }
            }
        }

        [Fact]
        public void AWriteAnsweredInTwoPartsPasses()
        {
            using (Device line = new Device())
            using (SerialPort peer = new SerialPort(line.Far) { ReadTimeout = 3000 })
            using (ModbusRTU bus = new ModbusRTU(line.Host))
            {
                peer.Open();
                // Each write's request length, its function code and the write.
                var writes = new (int, byte, System.Action)[]
                {
                    (11, 15, () => bus.WriteMultipleCoils(1, 0, new bool[10])),
                    (8, 6, () => bus.WriteSingleRegister(1, 0, 7)),
                    (13, 16, () => bus.WriteMultipleRegisters(1, 0, new ushort[2])),
                };
                // Request lengths: code 15 with 10 coils is 7 header bytes + 2 data + 2 CRC = 11,
                // code 6 is a fixed 8, and code 16 with two registers is 7 + 4 + 2 = 13.
                foreach (var (requestLength, function, write) in writes)
                {
                    // The reply echoes the slave and the function, then address 0 and a quantity
                    // or value of 1.
                    byte[] reply = { 1, function, 0, 0, 0, 1 };
                    reply = reply.Concat(ModbusRTU.CRC16(reply)).ToArray();
                    // The first byte alone, the rest 50 ms later.
                    Thread answer = Device.Answer(peer, requestLength, reply.Take(1).ToArray(), reply.Skip(1).ToArray());
                    write();
                    answer.Join();
                    // No Alarm shows that the write kept reading until the second part completed
                    // the frame.
                    Assert.False(bus.Alarm);
                }
            }
        }
    }
}
