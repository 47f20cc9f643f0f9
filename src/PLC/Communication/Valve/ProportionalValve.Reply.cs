using PLC.Data.Main.BaseStructure;

namespace PLC.Communication.Valve
{
    public partial class ProportionalValve
    {
        /// <summary>
        /// Checks a reply against its request. Byte 0 counts the bytes after it, byte 1 echoes the
        /// request's function code, and the last two bytes are the 16-bit sum of all bytes before
        /// them, low byte first. Reset answers [03, 01, sumL, sumH]; the reads answer
        /// [05, code, dataL, dataH, sumL, sumH]. An error reply [04, code + 80h, error, sumL, sumH]
        /// does not pass, and neither does the zeroed buffer a request sets up before its answer.
        /// </summary>
        /// <returns>True only for a complete, valid answer to that request; data is set from it.</returns>
        public static bool CRC_Return(byte[] request, byte[] reply, out Bit16_Base data)
        {
            data = new Bit16_Base();
            int count = request[1] == (byte)CommandCode.Reset ? 3 : 5;
            if (reply.Length < count + 1 || reply[0] != count || reply[1] != request[1])
                return false;
            ushort sum = 0;
            for (int i = 0; i < count - 1; i++)
                sum += reply[i];
            if (reply[count - 1] != (byte)sum || reply[count] != (byte)(sum >> 8))
                return false;
            if (count == 5)
                data.U.FixedElementField = (ushort)(reply[2] | (reply[3] << 8));
            return true;
        }
    }
}
