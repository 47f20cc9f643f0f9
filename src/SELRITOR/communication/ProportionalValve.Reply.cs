using PLC.Data.Main.BaseStructure;

namespace SELRITOR.communication
{
    public partial class ProportionalValve
    {
        /// <summary>
        /// The same valve and frame as PLC.Communication.Valve.ProportionalValve, which checks it.
        /// </summary>
        private static bool CRC_Return(byte[] request, byte[] reply, out Bit16_Base data) => PLC.Communication.Valve.ProportionalValve.CRC_Return(request, reply, out data);
    }
}
