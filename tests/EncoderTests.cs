using System.Collections.Generic;
using System.Threading;
using PLC.Communication.Meter;
using Xunit;

namespace PLC.Tests
{
    /// <summary>
    /// The shaft is moved by writing register 0 through the encoder itself (it is a ModbusRTU); the
    /// stand-in holds one register 0 for every slave.
    /// </summary>
    [Collection("Modbus")]
    public class EncoderTests
    {
        private readonly string Port;
        public EncoderTests(ModbusSlave slave) => Port = slave.Device.Host;

        private static void Move(BrtEncoderModbus encoder, ushort reading)
        {
            encoder.WriteSingleRegister(1, 0, reading);
            Assert.True(Device.Until(() => encoder.EncodeValue[0].Value == reading), "no poll saw " + reading);
        }

        private static void Close(BrtEncoderModbus encoder)
        {
            // The poll holds this lock during its read, so the port never closes under it.
            lock (encoder) encoder.Close();
        }

        [Fact]
        public void ModbusOpenPollsEveryEncoder()
        {
            BrtEncoderModbus encoder = new BrtEncoderModbus(2);
            HashSet<int> updated = new HashSet<int>();
            encoder.EncoderUpdate += No => { lock (updated) updated.Add(No); };
            encoder.ModbusOpen(Port);
            try
            {
                Assert.True(encoder.IsOpen);
                Assert.Equal(9600, encoder.BaudRate);
                encoder.WriteSingleRegister(1, 0, 321);
                // Both encoders read the same register 0, so both reach 321, and EncoderUpdate
                // reports indexes 0 and 1.
                Assert.True(Device.Until(() => encoder.EncodeValue[0].Value == 321 && encoder.EncodeValue[1].Value == 321));
                Assert.True(Device.Until(() => { lock (updated) return updated.SetEquals(new[] { 0, 1 }); }));
            }
            finally { Close(encoder); }
        }

        [Fact]
        public void TurnsAreCountedAcrossTheWrap()
        {
            BrtEncoderModbus encoder = new BrtEncoderModbus(1);
            encoder.ModbusOpen(Port);
            try
            {
                BrtEncoderModbus.Encode shaft = encoder.EncodeValue[0];
                Move(encoder, 1000);
                int circle = shaft.Circle;
                // Going from 1000 to 20 counts as one turn forward, and going from 20 back to 1000
                // counts as one turn back.
                Move(encoder, 20);
                Assert.Equal(circle + 1, shaft.Circle);
                // At 1024 pulses a turn, with circle 0: ToPls is 1 × 1024 + 20 = 1044, and ToUnit
                // is 1044 / 1024 × 20 = 20.390625.
                Assert.Equal((circle + 1) * 1024 + 20, shaft.ToPls());
                Assert.Equal(shaft.ToPls() / 1024.0 * 20, shaft.ToUnit(), 9);
                Move(encoder, 1000);
                Assert.Equal(circle, shaft.Circle);
            }
            finally { Close(encoder); }
        }

        [Fact]
        public void ANewEncoderStartsWithTheSavedTurnsAndReading()
        {
            BrtEncoderModbus encoder = new BrtEncoderModbus(1);
            encoder.ModbusOpen(Port);
            try
            {
                Move(encoder, 333);
                encoder.EncodeValue[0].Circle = 7;
            }
            finally { Close(encoder); }
            // The restarted encoder is never opened, so its turn count and reading are the values
            // the first encoder left behind, not a poll.
            BrtEncoderModbus restarted = new BrtEncoderModbus(1);
            Assert.Equal(7, restarted.EncodeValue[0].Circle);
            Assert.Equal(333, restarted.EncodeValue[0].Value);
        }

        [Fact]
        public void NeitherAZeroNorAFailedPollCountsAWrap()
        {
            BrtEncoderModbus encoder = new BrtEncoderModbus(1);
            encoder.ModbusOpen(Port);
            try
            {
                BrtEncoderModbus.Encode shaft = encoder.EncodeValue[0];
                Move(encoder, 900);
                // The reading drops to 0 while the zero waits for the device.
                bool zeroed = false;
                // WriteEncoderZero runs on its own thread because it waits for the reading to
                // drop; writing 0 after 300 ms plays the device zeroing.
                Thread zero = new Thread(() => zeroed = encoder.WriteEncoderZero(0));
                zero.Start();
                Thread.Sleep(300);
                encoder.WriteSingleRegister(1, 0, 0);
                zero.Join();
                Assert.True(zeroed);
                Thread.Sleep(200);
                // The drop from 900 to 0 during the zero counts no turn.
                Assert.Equal(0, shaft.Circle);
                Assert.Equal(0, shaft.Value);

                Move(encoder, 400);
                Move(encoder, 800);
                // While an alarm is active the poll reads nothing.
                lock (encoder) encoder.Alarm = true;
                // With Alarm set the poll reads nothing, so the reading stays at 800 and no turn
                // is counted.
                Thread.Sleep(200);
                Assert.Equal(0, shaft.Circle);
                Assert.Equal(800, shaft.Value);
            }
            finally { Close(encoder); }
        }

        [Fact]
        public void ZeroDirectionAndSecondReading()
        {
            BrtEncoderModbus encoder = new BrtEncoderModbus(1);
            encoder.ModbusOpen(Port);
            try
            {
                // Clears register 8 first, so reading 1 there afterwards shows that
                // WriteEncoderZero wrote it.
                encoder.WriteSingleRegister(1, 8, 0);
                Move(encoder, 900);
                Assert.True(encoder.WriteEncoderZero(0));
                Assert.Equal(new ushort[] { 1 }, encoder.ReadHoldingRegisters(1, 8, 1));
                Assert.Equal(-1, encoder.EncodeValue[0].Circle);
                Move(encoder, 100);
                encoder.EncodeValue[0].SetZero();
                Assert.Equal(0, encoder.EncodeValue[0].Circle);

                // CCW writes 1 to register 9, and SetDir(CW) writes 0 back.
                Assert.True(encoder.WriteEncoderDirectiono(0, BrtEncoderModbus.Dir.CCW));
                Assert.Equal(new ushort[] { 1 }, encoder.ReadHoldingRegisters(1, 9, 1));
                encoder.EncodeValue[0].SetDir(BrtEncoderModbus.Dir.CW);
                Assert.Equal(new ushort[] { 0 }, encoder.ReadHoldingRegisters(1, 9, 1));

                // Register 25 holds the second reading that ReadEncoderValue2 returns.
                encoder.WriteSingleRegister(1, 25, 77);
                Assert.Equal(77, encoder.ReadEncoderValue2(0));
            }
            finally { Close(encoder); }
        }
    }
}
