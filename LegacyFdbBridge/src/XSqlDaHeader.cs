using System.Runtime.InteropServices;

namespace LegacyFdbBridge
{
    /// <summary>
    /// The 20-byte header. HeaderSize in XSqlDaDescriptor is 20 in 32-bit and 24 in 64-bit,
    /// where the slot array that follows is 8-aligned.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 20)]
    internal unsafe struct XSqlDaHeader
    {
        [FieldOffset(0)]
        public short version;

        [FieldOffset(2)]
        public fixed byte sqldaid[8];

        [FieldOffset(12)]
        public int sqldabc;

        [FieldOffset(16)]
        public short sqln;

        [FieldOffset(18)]
        public short sqld;
    }
}
