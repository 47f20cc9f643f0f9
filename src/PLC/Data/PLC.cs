namespace PLC.Data
{
    public static class PLC
    {
        /// <summary>
        /// Where a PlcBase block lives. Local: in this process only.
        /// </summary>
        public enum ShareMemoryType
        {
            Local,
        }
    }
}
