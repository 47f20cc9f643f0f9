/*
 * Runs each device class once against the serial ports named in args. The dispenser and the valve
 * each use their own port and get SerialEvents.Start right after Open, because they read replies
 * only in their DataReceived handler. The EPV, the meter, the scale and the encoder all work on
 * the third port. The EPV's connection is closed before the encoder opens that same port for its
 * own poll.
 */
using System;
using System.Threading;
using PLC.Communication.DisController;
using PLC.Communication.Meter;
using PLC.Communication.Valve;
using PLC.Communication.Weigh;
using PLC.Data.Main.BaseStructure;
using Stubs;

namespace Example
{
    /// <summary>
    /// Drives each device class once. Arguments: the dispenser's, the valve's and the Modbus bus's
    /// serial ports.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            #region [Dispenser]
            ML808GX dispenser = new ML808GX(args[0]);
            dispenser.Open();
            // Mono never raises DataReceived; Windows needs no such line.
            SerialEvents.Start(dispenser);
            // The && chain stops at the first call that returns false, so no later command goes
            // out after a failure.
            bool done = dispenser.SelectChannel(1) && dispenser.SetPressure(1, 150.5) && dispenser.SetTime(1, 0.75)
                && dispenser.StartDispense() && dispenser.StopDispense() && dispenser.ReadStatus();
            Console.WriteLine($"Dispenser: {(done ? "OK" : "failed")}, Press {dispenser.Press}, Time {dispenser.Time}");
            dispenser.Close();
            #endregion

            #region [Valve]
            ProportionalValve valve = new ProportionalValve(args[1]);
            valve.Open();
            // Mono never raises DataReceived; Windows needs no such line.
            SerialEvents.Start(valve);
            Bit16_Base sv = new Bit16_Base(), present = new Bit16_Base();
            done = valve.Reset() && valve.ReadSV(ref sv) && valve.ReadPV(ref present);
            Console.WriteLine($"Valve: {(done ? "OK" : "failed")}, SV {sv.U.FixedElementField}, PV {present.U.FixedElementField}");
            valve.Close();
            #endregion

            #region [Modbus]
            // The parameterless constructor starts on COM1 at 9600 8N1, so PortName is set in the
            // initializer before the first exchange.
            ProportionalValveEPV epv = new ProportionalValveEPV { PortName = args[2] };
            ushort station = 1, pressure = 350;
            epv.PressureSet(ref station, ref pressure);
            Console.WriteLine($"EPV: pressure {epv.PressureGet(ref station)}");

            // The meter and the scale use a master they are handed: here the EPV's bus.
            DtcMeter meter = new DtcMeter(epv);
            ushort[] pv = meter.Modbus.ReadHoldingRegisters(2, (ushort)DtcMeter.CommandCode.PV, 1);
            Console.WriteLine($"DtcMeter: PV register {pv[0]}");
            WeighingScale06 scale = new WeighingScale06(epv);
            scale.SetZero(3, 0);
            Console.WriteLine($"Scale: zero of channel 0 sent, alarm {epv.Alarm}");
            // Closing here frees args[2] for the encoder, which opens the same port in ModbusOpen.
            epv.Close();

            BrtEncoderModbus encoder = new BrtEncoderModbus(1);
            encoder.ModbusOpen(args[2]);
            Thread.Sleep(500);
            // The poll holds this lock during its read, so reading and closing inside it keep the
            // port from closing in the middle of a poll.
            lock (encoder)
            {
                Console.WriteLine($"Encoder: turns {encoder.EncodeValue[0].Circle}, pulses {encoder.EncodeValue[0].ToPls()}");
                encoder.Close();
            }
            #endregion
        }
    }
}
