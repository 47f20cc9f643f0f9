namespace PLC.Data.Main.BaseStructure
{
    /// <summary>
    /// A 16-bit value: U.FixedElementField holds it.
    /// </summary>
    public struct Bit16_Base
    {
        public Bit16 U;

        public struct Bit16
        {
            public ushort FixedElementField;
        }
    }
}
