/*
 * Tracks multi-turn positions of several encoders sharing one Modbus RTU serial link. Encoder n
 * answers at slave address n+1, and its reading comes from holding register 0. A timer polls every
 * encoder and treats a jump larger than half of PPR as a wrap past zero, adjusting a stored turn
 * count. Turn counts and last readings live in a PlcBase<int> array with two slots per encoder:
 * turns at 2n and reading at 2n+1. Encode values are thin views that forward to this storage and
 * to the owning object's bus calls. Every bus access is serialized with lock(this).
 */
using PLC.Data;
using System;
using System.IO.Ports;
using System.Windows.Forms;

using PLC.Control.Main;

namespace PLC.Communication.Meter
{
    public class BrtEncoderModbus : Modbus.ModbusRTU
    {
        /// <summary>
        /// Created with Count*2 slots. WriteFile is called after each changed value.
        /// </summary>
        public PlcBase<int> CircleBase;
        public delegate void EncoderUpdateEventHandler(int No);
        /// <summary>
        /// Raised once per encoder on each poll tick, with the encoder index.
        /// </summary>
        public event EncoderUpdateEventHandler EncoderUpdate;

        public readonly int Count;
        /// <summary>
        /// Scale per full turn used by ToUnit.
        /// </summary>
        public double Diameter = 20;
        /// <summary>
        /// Counts per turn. It also sets the wrap threshold: with 1024, a jump above 512 between
        /// polls counts as a wrap.
        /// </summary>
        public ushort PPR = 1024;

        public readonly Encode[] EncodeValue;

        private PLC_Timer EncoderTimer;

        public enum Dir
        {
            CW = 0,
            CCW = 1,
        }

        /// <summary>
        /// Holds only Master and Num, so every copy of an Encode reads and writes the same slots in
        /// Master.CircleBase.
        /// </summary>
        public struct Encode
        {
            public readonly BrtEncoderModbus Master;
            public readonly ushort Num;

            public unsafe int Value
            {
                get => Master.CircleBase.Bit_Base[(Num * 2) + 1];
                // Skips unchanged values, so WriteFile runs only on a real change.
                set
                {
                    if (Value != value)
                    {
                        Master.CircleBase.Bit_Base[(Num * 2) + 1] = value;
                        Master.CircleBase.WriteFile();
                    }
                }
            }
            public unsafe int Circle
            {
                get => Master.CircleBase.Bit_Base[Num * 2];
                set
                {
                    if (Circle != value)
                    {
                        Master.CircleBase.Bit_Base[Num * 2] = value;
                        Master.CircleBase.WriteFile();
                    }
                }
            }

            public ushort GetValue()
            {
                return Master.ReadEncoderValue1(Num);
            }

            public void SetZero()
            {
                Master.WriteEncoderZero(Num);
            }

            public void SetDir(Dir Dir)
            {
                Master.WriteEncoderDirectiono(Num, Dir);
            }

            public Encode(BrtEncoderModbus Master, ushort Num)
            {
                this.Num = Num;
                this.Master = Master;
            }

            /// <summary>
            /// Example with PPR 1024 and Diameter 20: Circle 2 and Value 256 give 2304 pulses,
            /// which is 2.25 turns, so the result is 45.
            /// </summary>
            public double ToUnit()
            {
                double vM = (double)ToPls() / Master.PPR;
                return vM * Master.Diameter;
            }

            /// <summary>
            /// Circle may be negative. For example, -1 turns with reading 1000 and PPR 1024 gives
            /// -24.
            /// </summary>
            public int ToPls()
            {
                return (Circle * Master.PPR) + this.Value;
            }
        }

        /// <summary>
        /// The timer starts at once, before any port is opened. Ticks do nothing until IsOpen is
        /// true.
        /// </summary>
        public BrtEncoderModbus(ushort Count, global::PLC.Data.PLC.ShareMemoryType ShareType = global::PLC.Data.PLC.ShareMemoryType.Local)
        {
            this.CircleBase = new PlcBase<int>(ShareType, "엔코더.Circle", (ushort)(Count * 2), true, true);
            this.Count = Count;
            EncodeValue = new Encode[this.Count];
            for (ushort i = 0; i < this.Count; i++)
            {
                EncodeValue[i] = new Encode(this, i);
                this.EncoderUpdate?.Invoke(i);
            }

            EncoderTimer = new PLC_Timer("Encoder", 1);
            EncoderTimer.Tick += this.EncoderTimer_Tick;
            EncoderTimer.Start();
        }

        /// <summary>
        /// Example with PPR 1024: stored 1000 and new 20 differ by 980, which is more than 512.
        /// Since the new value is smaller, Circle goes up by 1; the reverse case goes down by 1. A
        /// real move of more than half a turn between polls would be counted in the wrong
        /// direction. The subtraction is done in int, so it does not underflow.
        /// </summary>
        private void EncoderTimer_Tick(string Tag, int Value)
        {
            if (this.IsOpen)
            {
                for (ushort i = 0; i < this.Count; i++)
                {
                    ushort vValue = EncodeValue[i].GetValue();
                    if (Math.Abs(vValue - this.EncodeValue[i].Value) > PPR / 2)
                    {
                        if (vValue > this.EncodeValue[i].Value) this.EncodeValue[i].Circle -= 1;
                        else this.EncodeValue[i].Circle += 1;
                    }
                    this.EncodeValue[i].Value = vValue;
                    this.EncoderUpdate?.Invoke(i);
                }
            }
        }

        public void ModbusOpen(string COM)
        {
            try
            {
                // The following braced block is not part of the if. It always runs, so the port is
                // reconfigured and reopened whether or not it was open.
                if (IsOpen) Close();
                {
                    PortName = COM;
                    BaudRate = 9600;
                    DataBits = 8;
                    StopBits = StopBits.One;
                    Parity = Parity.None;
                    ReadTimeout = 200;
                    Open();
                }
            }
            catch (Exception ex)
            {
                // Errors are shown and not rethrown, so callers learn of a failure only through
                // IsOpen.
                MessageBox.Show(ex.ToString(), "ModbusOpen-PIC-MODBUS RS485");
            }
        }

        public ushort ReadEncoderValue1(ushort EncoderNo)
        {
            // Returns the last stored reading when the port is closed, an alarm is active or the
            // read throws, so a failed poll changes neither the reading nor the turn count.
            ushort vValue = (ushort)EncodeValue[EncoderNo].Value;
            try
            {
                lock (this)
                {
                    if (IsOpen && !Alarm)
                        vValue = ReadHoldingRegisters((byte)(EncoderNo + 1), 0, 1)[0];
                    System.Threading.Thread.Sleep(1);
                }
                return vValue;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "API_PLC - REG_HOLDING_QUERY");
                return vValue;
            }
        }

        /// <summary>
        /// Reads holding register 25. Unlike ReadEncoderValue1, it returns 0 when closed, in alarm
        /// or failing, so 0 cannot be told apart from a failed read.
        /// </summary>
        public ushort ReadEncoderValue2(ushort EncoderNo)
        {
            ushort vValue = 0;
            try
            {
                lock (this)
                {
                    if (IsOpen && !Alarm)
                        vValue = ReadHoldingRegisters((byte)(EncoderNo + 1), 25, 1)[0];
                    System.Threading.Thread.Sleep(1);
                }
                return vValue;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "API_PLC - REG_HOLDING_QUERY");
                return vValue;
            }
        }

        public bool WriteEncoderZero(ushort EncoderNo)
        {
            try
            {
                lock (this)
                {
                    if (IsOpen && !Alarm)
                    {
                        // Writes 1 to register 8 of the encoder's unit. The read-back below
                        // happens only after the DefaultTimeout wait.
                        WriteSingleRegister((byte)(EncoderNo + 1), 8, 1);
                        System.Threading.Thread.Sleep(DefaultTimeout);
                        // If the reading after zeroing is already past half a turn, it sits just
                        // below the wrap point, so the turn count starts at -1. The total then
                        // comes out near zero, not near a full turn. The reading is stored too,
                        // so the next poll compares against it and counts no false wrap.
                        EncodeValue[EncoderNo].Value = ReadHoldingRegisters((byte)(EncoderNo + 1), 0, 1)[0];
                        if (EncodeValue[EncoderNo].Value > PPR / 2)
                            EncodeValue[EncoderNo].Circle = -1;
                        else
                            EncodeValue[EncoderNo].Circle = 0;
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "API_PLC - WriteEncoderOrigin");
                return false;
            }
        }

        /// <summary>
        /// Writes the Dir value (0 or 1) to register 9. The stored turn count is left unchanged.
        /// Returns false with no message when the port is closed or an alarm is set.
        /// </summary>
        public bool WriteEncoderDirectiono(ushort EncoderNo, Dir Dir)
        {
            try
            {
                lock (this)
                {
                    if (IsOpen && !Alarm)
                    {
                        WriteSingleRegister((byte)(EncoderNo + 1), 9, (ushort)Dir);
                        System.Threading.Thread.Sleep(DefaultTimeout);
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "API_PLC - WriteEncoderOrigin");
                return false;
            }
        }
    }
}
