/*
 * Holds the named constants for one Modbus device alongside the link used to reach it. Sensor
 * lists input selections numbered 0 to 17, and CommandCode maps names to 16-bit codes. DtcMeter
 * itself sends nothing. It keeps only the ModbusRTU instance passed to its constructor, so callers
 * use that exposed field together with these codes.
 */
namespace PLC.Communication.Meter
{
    public class DtcMeter
    {
        /// <summary>
        /// Backed by ushort with consecutive values from 0, so casting a member to ushort gives the
        /// value to send directly.
        /// </summary>
        public enum Sensor : ushort
        {
            K = 0,
            J = 1,
            T = 2,
            E = 3,
            N = 4,
            R = 5,
            S = 6,
            B = 7,
            L = 8,
            U = 9,
            TXK = 10,
            JPt100 = 11,
            Pt100 = 12,
            _0_5V = 13,
            _0_10V = 14,
            _0_20ma = 15,
            _4_20ma = 16,
            _0_50ma = 17,
        }

        /// <summary>
        /// Codes are not contiguous. There is a gap after 0x1016 and after 0x1039, and the last
        /// three sit in the 0x08xx range, so codes cannot be walked by incrementing.
        /// </summary>
        public enum CommandCode : ushort
        {
            PV = 0x1000,
            SV = 0x1001,
            InPut_Max = 0x1002,
            InPut_Min = 0x1003,
            传感器 = 0x1004,
            控制方式 = 0x1005,
            输出1控制选择 = 0x1006,
            第一组控制周期 = 0x1007,
            第二组控制周期 = 0x1008,
            PB比例带设定值 = 0x1009,
            Ti积分设定值 = 0x100A,
            Td微分设定值 = 0x100B,
            积分量默认值 = 0x100C,
            比例控制误差补偿 = 0x100D,
            双输出时COEF设定 = 0x100E,
            双输出时Dead_Band设定 = 0x100F,
            输出1迟滞设定值 = 0x1010,
            输出2迟滞设定值 = 0x1011,
            输出1读写 = 0x1012,
            输出2读写 = 0x1013,
            模拟输出上限调整 = 0x1014,
            模拟输出下限调整 = 0x1015,
            误差补偿 = 0x1016,
            警报1输出模式 = 0x1020,
            警报2输出模式 = 0x1021,
            自动设定通信 = 0x1022,
            输出2控制选择 = 0x1023,
            输出1上限报警值 = 0x1024,
            输出1下限报警值 = 0x1025,
            输出2上限报警值 = 0x1026,
            输出2下限报警值 = 0x1027,
            读写状态 = 0x102A,
            读取CT电流 = 0x102B,
            设定正负比例输出 = 0x102C,
            LED状态 = 0x102E,
            软件版本 = 0x102F,
            比例输出上限 = 0x1037,
            比例输出下限 = 0x1038,
            读取CT警报状态 = 0x1039,
            控制执行停止设定 = 0x1068,
            读写通信地址 = 0x1071,
            读写通信格式 = 0x1072,
            读写通信速度 = 0x1073,
            读写通信位长度 = 0x1074,
            读写通信校验位 = 0x1075,
            读写通信停止位 = 0x1076,
            温度单位选择 = 0x0811,
            读写自动调谐状态 = 0x0813,
            控制执行停止 = 0x0814,
        }

        /// <summary>
        /// Readonly, so the link is fixed at construction and every user of this object talks
        /// through the same instance.
        /// </summary>
        public readonly Modbus.ModbusRTU Modbus;

        public DtcMeter(Modbus.ModbusRTU Modbus)
        {
            this.Modbus = Modbus;
        }
    }
}
