/*
 * Wraps three Modbus RTU register operations for a high-pressure proportional valve addressed by
 * slave ID: writing 1 to register 3 for zero setting, writing the pressure setpoint to register 0,
 * and reading register 0 back. Each call sets Alm when any exception occurs and clears it on
 * success.
 */
using PLC.Communication.Modbus;
using System;
using System.Threading;

namespace PLC.Communication.Valve
{
    /// <summary>
    ///高压比例阀
    /// </summary>
    public class ProportionalValveEPV:ModbusRTU
    {
        public bool Alm;
        /// <summary>
        /// 零点设定
        /// </summary>
        /// <param name="EPVID"></param>
        /// <returns></returns>
        public void ZeroSet(ref ushort EPVID)
        {
            try
            {
               
                // The ushort ID is truncated to a byte, so 256 addresses station 0 and 300
                // addresses station 44.
                this.WriteSingleRegister((byte)EPVID, 0x0003, 0X0001);
                Thread.Sleep(1);
                Alm = false;
            }
            catch (Exception)
            {
                Alm = true;
            }
        }
              
        /// <summary>
        /// 压力设定
        /// </summary>
        /// <param name="EPVID"></param>
        /// <param name="PressureValue"></param>
        /// <returns></returns>
        public void PressureSet(ref ushort EPVID, ref ushort PressureValue)
        {
            try
            {
                //第0地址气压设定值及当前气压
                this.WriteSingleRegister((byte)EPVID, 0, PressureValue);
                Thread.Sleep(1);
                Alm = false;
            }
            catch (Exception)
            {
                Alm = true;
            }

        }
        /// <summary>
        /// 压力读取
        /// </summary>
        /// <param name="EPVID"></param>
        /// <returns></returns>
        public ushort PressureGet(ref ushort EPVID)
        {
            try
            {
                //第0地址气压设定值及当前气压
                ushort v = this.ReadHoldingRegisters((byte)EPVID, 0, 1)[0];
                Thread.Sleep(1);
                Alm = false;
                return v;
            }
            catch (Exception)
            {
                Alm = true;
                // A failed read returns 0, which looks the same as a real zero reading unless Alm
                // is checked.
                return 0;
            }
        }

    }
}
