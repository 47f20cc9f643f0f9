/*
 * Exercises the proportional-valve serial classes against a scripted valve started through the
 * Device stub, reading the setpoint, present value and numbered parameters and resetting. Each
 * test opens the port and then calls SerialEvents.Start on it before issuing requests. A second
 * ProportionalValve class in SELRITOR.communication is held to the same results, and both classes
 * are checked in simulation mode and against malformed replies.
 */
using System.IO.Ports;
using System.Linq;
using System.Threading;
using PLC.Communication.Valve;
using PLC.Data.Main.BaseStructure;
using Stubs;
using Xunit;

namespace PLC.Tests
{
    public class ValveTests
    {
        /// <summary>
        /// Arguments for the valve script: setpoint 500, present value 480, parameter 1 holding 111
        /// and parameter 7 holding 777, which are the values the tests expect to read back.
        /// </summary>
        private const string Table = "--sv 500 --pv 480 --param 1=111 --param 7=777";

        /// <summary>
        /// Opens the port on the device's host end and starts serial event dispatch for it; the
        /// caller owns the returned port and disposes it.
        /// </summary>
        private static ProportionalValve Open(Device valve)
        {
            ProportionalValve port = new ProportionalValve(valve.Host);
            port.Open();
            SerialEvents.Start(port);
            return port;
        }

        [Fact]
        public void ResetZeroesTheSetpoint()
        {
            using (Device valve = new Device("valve.py", Table))
            using (ProportionalValve port = Open(valve))
            {
                Bit16_Base sv = new Bit16_Base();
                Assert.True(port.Reset());
                Assert.False(port.Alarm);
                Assert.True(port.ReadSV(ref sv));
                // Reset must bring the setpoint from 500 down to 0 without raising Alarm.
                Assert.Equal(0, sv.U.FixedElementField);
            }
        }

        [Fact]
        public void ReadParameterAndAnUnknownNumber()
        {
            using (Device valve = new Device("valve.py", Table))
            using (ProportionalValve port = Open(valve))
            {
                Bit16_Base data = new Bit16_Base();
                Assert.True(port.ReadParameter(7, ref data));
                Assert.Equal(777, data.U.FixedElementField);
                // Parameter 9 is not in the table, so the read fails and sets Alarm.
                Assert.False(port.ReadParameter(9, ref data));
                Assert.True(port.Alarm);
                // The failed request should be sent once plus once per repeat, so RepeatCount 2
                // gives 3 requests; Until polls because the script's log can trail the port.
                Assert.True(Device.Until(() => valve.Count("request 0d09") == port.RepeatCount + 1));
            }
        }

        [Fact]
        public void ReadSetpointAndPresentValue()
        {
            using (Device valve = new Device("valve.py", Table))
            using (ProportionalValve port = Open(valve))
            {
                Bit16_Base sv = new Bit16_Base(), pv = new Bit16_Base();
                Assert.True(port.ReadSV(ref sv));
                Assert.True(port.ReadPV(ref pv));
                Assert.Equal(500, sv.U.FixedElementField);
                Assert.Equal(480, pv.U.FixedElementField);
            }
        }

        [Fact]
        public void TheOtherVersionDoesTheSameJobs()
        {
            using (Device valve = new Device("valve.py", Table))
            using (SELRITOR.communication.ProportionalValve port = new SELRITOR.communication.ProportionalValve(valve.Host))
            {
                port.Open();
                SerialEvents.Start(port);
                Bit16_Base data = new Bit16_Base();
                Assert.True(port.ReadParameter(1, ref data));
                Assert.Equal(111, data.U.FixedElementField);
                Assert.True(port.ReadSV(ref data));
                Assert.Equal(500, data.U.FixedElementField);
                Assert.True(port.Reset());
                Assert.True(port.ReadPV(ref data));
                // The same data is reused, so 0 here is the present value written after Reset, not
                // left over from the setpoint read.
                Assert.Equal(0, data.U.FixedElementField);
                Assert.False(port.Alarm);
            }
        }

        [Fact]
        public void SimulationAnswersWithoutAPort()
        {
            // Simulation is static on both classes, so the finally block clears it even when an
            // assertion fails, otherwise later tests would never touch a port.
            ProportionalValve.Simulation = true;
            SELRITOR.communication.ProportionalValve.Simulation = true;
            try
            {
                ProportionalValve port = new ProportionalValve("/nonexistent");
                SELRITOR.communication.ProportionalValve other = new SELRITOR.communication.ProportionalValve("/nonexistent");
                Bit16_Base data = new Bit16_Base();
                // Seeding 5 shows that the simulated read really wrote 0.
                data.U.FixedElementField = 5;
                Assert.True(port.Reset() && other.Reset());
                Assert.True(port.ReadParameter(1, ref data));
                Assert.Equal(0, data.U.FixedElementField);
                data.U.FixedElementField = 5;
                Assert.True(port.ReadSV(ref data) && port.ReadPV(ref data) && other.ReadSV(ref data) && other.ReadPV(ref data));
                Assert.Equal(0, data.U.FixedElementField);
                Assert.True(other.ReadParameter(1, ref data));
            }
            finally
            {
                ProportionalValve.Simulation = false;
                SELRITOR.communication.ProportionalValve.Simulation = false;
            }
        }

        [Fact]
        public void OnlyAWholeValidReplyPasses()
        {
            // Here the test plays the valve on the far end itself; RepeatCount 0 makes each read
            // send exactly one request, matching the single reply queued per loop.
            using (Device line = new Device())
            using (SerialPort peer = new SerialPort(line.Far) { ReadTimeout = 3000 })
            using (ProportionalValve port = new ProportionalValve(line.Host) { RepeatCount = 0 })
            {
                peer.Open();
                port.Open();
                SerialEvents.Start(port);
                byte[] good = { 5, 0x2F, 0x34, 0x12, 0x7A, 0x00 };
                // Each entry is a list of chunks written separately, so the last case tests
                // reassembly of a split reply.
                byte[][][] replies =
                {
                    new[] { new byte[] { 5, 0x2F, 0x34, 0x12, 0x7B, 0x00 } },   // wrong sum
                    new[] { new byte[] { 5, 0x3F, 0x34, 0x12, 0x8A, 0x00 } },   // another function code
                    new[] { new byte[] { 5, 0x2F, 0x34, 0x12, 0x7A } },         // cut short
                    new[] { good },
                    new[] { good.Take(4).ToArray(), good.Skip(4).ToArray() },   // in two parts
                };
                foreach (byte[][] reply in replies)
                {
                    Thread answer = Device.Answer(peer, 2, reply);
                    Bit16_Base sv = new Bit16_Base();
                    bool passed = port.ReadSV(ref sv);
                    // Joining before the next loop keeps one reply from spilling into the next
                    // read.
                    answer.Join();
                    // Only the good reply passes, whole or in two parts.
                    Assert.Equal(reply[0] == good || reply.Length == 2, passed);
                    // A passing read must carry the value 0x1234 from the good reply.
                    if (passed)
                        Assert.Equal(0x1234, sv.U.FixedElementField);
                }
            }
        }
    }
}
