using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using PLC.Communication.DisController;
using Stubs;
using Xunit;

namespace PLC.Tests
{
    public class DispenserTests
    {
        private static ML808GX Open(string portName)
        {
            ML808GX port = new ML808GX(portName);
            port.Open();
            SerialEvents.Start(port);
            return port;
        }

        [Fact]
        public void StartAndStopDispense()
        {
            using (Device dispenser = new Device("dispenser.py"))
            using (ML808GX port = Open(dispenser.Host))
            {
                Assert.True(port.StartDispense());
                Assert.True(Device.Until(() => dispenser.Count("EOT") == 1));
                Assert.True(port.StopDispense());
                Assert.True(Device.Until(() => dispenser.Count("EOT") == 2));
                Assert.Equal(new List<string> { "DI", "SE" }, dispenser.Commands());
                Assert.False(port.Alarm);
            }
        }

        [Fact]
        public void NothingOnTheFarEndFailsWithoutEot()
        {
            using (Device line = new Device())
            using (SerialPort peer = new SerialPort(line.Far) { ReadTimeout = 500 })
            using (ML808GX port = Open(line.Host))
            {
                peer.Open();
                // The peer never answers, so the exchange fails and sets Alarm; the bytes the peer
                // got show that only the single opening byte 5 went out, never the command frame.
                Assert.False(port.StartDispense());
                Assert.True(port.Alarm);
                // Gives the opening byte time to reach the peer before BytesToRead is taken.
                Thread.Sleep(100);
                byte[] seen = new byte[peer.BytesToRead];
                peer.Read(seen, 0, seen.Length);
                Assert.Equal(new byte[] { 5 }, seen);
            }
        }

        [Fact]
        public void ChannelSettingsSendTheirFields()
        {
            using (Device dispenser = new Device("dispenser.py"))
            using (ML808GX port = Open(dispenser.Host))
            {
                Assert.True(port.SelectChannel(3));
                Assert.True(port.SetSequenceRange(1, 12));
                Assert.True(port.SetPressure(3, 123.4));
                Assert.True(port.SetTime(3, 0.5));
                Assert.True(port.SetDelays(3, 1.25, 0.5));
                Assert.True(port.SetChannelConfig(4, 200, 1.5, 0.1, 0.2));
                Assert.True(Device.Until(() => dispenser.Commands().Count == 6));
                // Values become fixed-width fields: pressure 123.4 gives 1234 and 200 gives 2000,
                // time 0.5 gives 0500 and 1.5 gives 1500, delays 1.25 and 0.5 give 12500 and
                // 05000, and 0.1 and 0.2 give 01000 and 02000. CH and PH take a three-digit
                // channel, while DH, DD and SC take one digit.
                Assert.Equal(new List<string> { "CH003", "SS001:012", "PH003:1234", "DH3:0500", "DD3:12500:05000", "SC4:2000:1500:01000:02000" },
                    dispenser.Commands());

                // Each call here has an argument out of range and returns false; the count still
                // at six below shows that none reached the device.
                Assert.False(port.SelectChannel(400));
                Assert.False(port.SetPressure(3, 19.9));
                Assert.False(port.SetTime(3, 10));
                Assert.False(port.SetDelays(3, 10, 0));
                Assert.False(port.SetSequenceRange(-1, 5));
                Assert.False(port.SetChannelConfig(3, 900, 1, 0, 0));
                Thread.Sleep(200);
                Assert.Equal(6, dispenser.Commands().Count);
            }
        }

        [Fact]
        public void TriggersVacuumAutoAccRecipesAndAlarmReachTheDevice()
        {
            using (Device dispenser = new Device("dispenser.py"))
            using (ML808GX port = Open(dispenser.Host))
            {
                Assert.True(port.TestTrigger());
                Assert.True(port.ManualTrigger());
                Assert.True(port.SetVacuumMode(ML808GX.VacType.vac_time));
                Assert.True(port.SetVacuumTiming(25, 500));
                Assert.True(port.SetAutoAccMode(ML808GX.AutoAccType.Normal));
                Assert.True(port.SetAutoAccFactor(ML808GX.AutoAccFactor.Count, 42));
                // GH1:2:1:1:1:0250:0010:0020:1 follows the arguments in order: On, Press, Time and
                // Manual each give 1, and 0.25 gives 0250. In GD, Off, Normal and Timed give 0,
                // PotLife gives 3, and the factor 1 gives 1000.
                Assert.True(port.ConfigureAutoAcc(1, 2, ML808GX.AutoAccState.On, ML808GX.AutoAccMode.Press, ML808GX.AutoAccFactor.Time, 0.25, 10, 20, ML808GX.TM_Mode.Manual));
                Assert.True(port.ConfigureRecipe(5, 1, 2, ML808GX.AutoAccState.Off, ML808GX.AutoAccMode.Normal, ML808GX.AutoAccFactor.PotLife, 1, 30, 40, ML808GX.TM_Mode.Timed));
                Assert.True(port.SelectRecipe(5));
                Assert.True(port.ReadRecipe());
                Assert.True(port.ClearAlarm());
                Assert.True(Device.Until(() => dispenser.Commands().Count == 12));
                Assert.Equal(new List<string> { "TT", "MT", "VO1", "VI0025:0500", "AI0", "AI1", "AC20042", "GH1:2:1:1:1:0250:0010:0020:1",
                    "GD5:1:2:0:0:3:1000:0030:0040:0", "GE5", "GR", "CD" }, dispenser.Commands());
                // Recipe number 401 is out of range and returns false.
                Assert.False(port.SelectRecipe(401));
            }
        }

        [Fact]
        public void ReadStatusGivesTheChannelsPressureAndTime()
        {
            // The stand-in sends the data frame 300 ms after the ACK that asks for it.
            using (Device dispenser = new Device("dispenser.py", "0.3"))
            using (ML808GX port = Open(dispenser.Host))
            {
                Assert.True(port.SelectChannel(7));
                Assert.True(port.SetPressure(7, 250.5));
                Assert.True(port.SetTime(7, 1.234));
                // Another thread's command, sent while ReadStatus waits for its data, waits its turn.
                bool selected = false;
                // This call fires 100 ms into ReadStatus's 300 ms wait. Both calls succeed and
                // Press and Time still hold channel 7's values, which shows that this command
                // waited for the data frame.
                Thread other = new Thread(() => { Thread.Sleep(100); selected = port.SelectChannel(8); });
                other.Start();
                Assert.True(port.ReadStatus());
                other.Join();
                Assert.True(selected);
                Assert.Equal(250.5, port.Press);
                Assert.Equal(1.234, port.Time);
            }
        }

        [Fact]
        public void SimulationAnswersWithoutAPort()
        {
            // Simulation is static, so the finally resets it; otherwise every later ML808GX test
            // would run without its port.
            ML808GX.Simulation = true;
            try
            {
                // The path does not exist and Open is never called; in simulation each call still
                // returns true.
                ML808GX port = new ML808GX("/nonexistent");
                Assert.True(port.SelectChannel(1) && port.SetPressure(1, 100) && port.SetTime(1, 1) && port.StartDispense() && port.StopDispense());
                Assert.True(port.SetAutoAccMode(ML808GX.AutoAccType.Press) && port.ClearAlarm());
            }
            finally { ML808GX.Simulation = false; }
        }
    }
}
