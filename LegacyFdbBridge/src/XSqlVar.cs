/*
 * Holds one descriptor slot as a managed value that XSqlDaDescriptor reads and writes, and sets up
 * its data and indicator buffers. As a struct, it is copied on every ReadVar. Changes made to it,
 * such as those from AllocateBuffers, reach the block only when the value is passed back through
 * WriteVar.
 */
using System;
using System.Runtime.InteropServices;

namespace LegacyFdbBridge
{
    /// <summary>
    /// The offsets are the 64-bit client's 160-byte layout, the widest, so no field overlaps
    /// another in either bitness. XSqlDaDescriptor copies the fields one by one at the running
    /// bitness's offsets, never this struct as a whole.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 160)]
    internal unsafe struct XSqlVar
    {
        [FieldOffset(0)]
        public short sqltype;

        [FieldOffset(2)]
        public short sqlscale;

        [FieldOffset(4)]
        public short sqlsubtype;

        [FieldOffset(6)]
        public short sqllen;

        /// <summary>
        /// sqldata and sqlind stay zero until AllocateBuffers or the caller sets them, and once
        /// written into a slot they are freed by XSqlDaDescriptor.Dispose.
        /// </summary>
        [FieldOffset(8)]
        public IntPtr sqldata;

        [FieldOffset(16)]
        public IntPtr sqlind;

        [FieldOffset(24)]
        public short sqlname_length;

        [FieldOffset(26)]
        public fixed byte sqlname[32];

        [FieldOffset(58)]
        public short relname_length;

        [FieldOffset(60)]
        public fixed byte relname[32];

        [FieldOffset(92)]
        public short ownname_length;

        [FieldOffset(94)]
        public fixed byte ownname[32];

        [FieldOffset(126)]
        public short aliasname_length;

        [FieldOffset(128)]
        public fixed byte aliasname[32];

        public void AllocateBuffers()
        {
            // Clearing the low bit gives a type and its odd neighbour the same sizing. For 448 or
            // 449 the data buffer is sqllen + 2 bytes, so 10 gives 12, and it is never under 2.
            int type = sqltype & ~1;
            int length = sqllen;
            if (type == 448)
            {
                length = Math.Max(2, sqllen + 2);
            }
            else
            {
                // Other types get sqllen bytes with a floor of 1, so a length of 0 or less still
                // yields a one-byte buffer.
                length = Math.Max(1, (int)sqllen);
            }

            // Existing buffers are kept, so a second call allocates nothing. A new data buffer is
            // zero-filled byte by byte because AllocHGlobal leaves it uninitialized.
            if (sqldata == IntPtr.Zero)
            {
                sqldata = Marshal.AllocHGlobal(length);
                for (int i = 0; i < length; i++)
                {
                    Marshal.WriteByte(sqldata, i, 0);
                }
            }

            if (sqlind == IntPtr.Zero)
            {
                // The indicator is a 2-byte value that starts at 0.
                sqlind = Marshal.AllocHGlobal(2);
                Marshal.WriteInt16(sqlind, 0, 0);
            }
        }

        public string GetSqlName()
        {
            // fixed pins the inline array so its address stays valid for the call. The length
            // passed is the field as stored, which ReadVar has clamped to 0..32 but a value set by
            // hand has not.
            fixed (byte* start = sqlname)
            {
                return FirebirdLegacyExporter.ReadFixedText(start, sqlname_length);
            }
        }

        public string GetAliasName()
        {
            fixed (byte* start = aliasname)
            {
                return FirebirdLegacyExporter.ReadFixedText(start, aliasname_length);
            }
        }
    }
}
