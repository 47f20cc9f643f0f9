/*
 * Keeps per-channel state for a six-channel scale in parallel arrays and sets a channel's zero by
 * writing a coil over the shared Modbus RTU link.
 */
using PLC.Communication.Modbus;

namespace PLC.Communication.Weigh
{
    public class WeighingScale06
    {
        public readonly ModbusRTU Modbus;
        public int[] ZERO;
        public int[] Weight;
        public double[] Scale;

        public string[] unit;
        public ushort[] DecimalPlaces;
        public string[] Remarks;
        /// <summary>
        /// Some names share a value (PV5 and TC are both 0x000A, PV6 and PC2 are both 0x000C), so
        /// converting those numbers back to names cannot tell them apart.
        /// </summary>
        public enum CommandCode
        {
            TV = 0x0000,

            PV1 = 0x0002,
            PV2 = 0x0004,
            PV3 = 0x0006,
            PV4 = 0x0008,
            PV5 = 0x000A,
            PV6 = 0x000C,
            TC = 0x000A,
            PC1 = 0x000B,
            PC2 = 0x000C,
            PC3 = 0x000D,
            PC4 = 0x000E,
            PC5 = 0x000F,
            PC6 = 0x0010,
        }
        public WeighingScale06(ModbusRTU Modbus)
        {
            // Every array has six entries, one per channel, so channel indexes run from 0 to 5.
            ZERO = new int[6];
            Weight = new int[6];
            Scale = new double[6];
            unit = new string[6];
            DecimalPlaces=new ushort[6];
            Remarks = new string[6];
            this.Modbus = Modbus;
            
        }
       
        public void SetZero(byte slaveStation, ushort Index) 
        {
            // The coil address is 11 + Index, so Index 1 writes coil 12. Nothing is sent when
            // Modbus is null, and Index above 65524 wraps the address past 65535 back to 0.
            Modbus?.WriteSingleCoil(slaveStation, (ushort)(11+ Index), true);
        }
    }
}
