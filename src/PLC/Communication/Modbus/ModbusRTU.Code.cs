namespace PLC.Communication.Modbus
{
    public partial class ModbusRTU
    {
        /// <summary>
        /// Modbus function codes of the read requests; the value is cast to byte into the frame.
        /// </summary>
        public enum ReadFunctionCode : byte
        {
            READ_COILS = 1,
            READ_DISCRETE_INPUTS = 2,
            READ_HOLDING_REGISTERS = 3,
            READ_INPUT_REGISTERS = 4,
        }

        /// <summary>
        /// Modbus function codes of the write requests.
        /// </summary>
        public enum WriteFunctionCode : byte
        {
            WRITE_SINGLE_COIL = 5,
            WRITE_SINGLE_REGISTER = 6,
            WRITE_MULTIPLE_COILS = 15,
            WRITE_MULTIPLE_REGISTERS = 16,
        }

        /// <summary>
        /// Derived devices (BrtEncoderModbus, ProportionalValveEPV) start here: the 9600 8N1
        /// settings with SerialPort's default port name, COM1. Set PortName before the first
        /// exchange.
        /// </summary>
        public ModbusRTU() : this("COM1")
        {
        }
    }
}
