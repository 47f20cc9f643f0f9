/*
 * Holds a Modbus RTU link and one channel's scale state (zero, weight, scale, unit, decimal places
 * and remarks), plus an enum naming the device's registers. It sends nothing itself.
 */
using PLC.Communication.Modbus;

namespace PLC.Communication.Weigh
{
    public class WeighingScale03
    {
        public readonly ModbusRTU Modbus;
        public int ZERO;
        public int Weight;
        public double Scale;

        public string unit;
        public ushort DecimalPlaces;
        public string Remarks;
        /// <summary>
        /// Members have no explicit values, so they count up from 0: AD码 = 0, 测量值 = 1, up to 第9点设定值
        /// = 22.
        /// </summary>
        public enum CommandCode : ushort
        {
            AD码,
            测量值,
            设备地址,
            零点值,
            校准点数,
            第1点AD码,
            第2点AD码,
            第3点AD码,
            第4点AD码,
            第5点AD码,
            第6点AD码,
            第7点AD码,
            第8点AD码,
            第9点AD码,
            第1点设定值,
            第2点设定值,
            第3点设定值,
            第4点设定值,
            第5点设定值,
            第6点设定值,
            第7点设定值,
            第8点设定值,
            第9点设定值,
        }
        public WeighingScale03(ModbusRTU Modbus)
        {
            this.Modbus = Modbus;
        }
    }
}
