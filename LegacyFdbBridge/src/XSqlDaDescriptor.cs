/*
 * Manages one unmanaged descriptor block. Create allocates the block, zeroes it and writes its
 * header. WriteVar and ReadVar copy one XSqlVar to and from a slot, field by field, at offsets
 * chosen for the running bitness. Dispose frees the block. Data and indicator pointers placed in
 * slots become owned by the block, because Dispose frees every non-zero one it finds before
 * freeing the block itself. After Dispose, Pointer is zero and a second Dispose does nothing, but
 * ReadVar, WriteVar and ReadHeader must not be called.
 */
using System;
using System.Runtime.InteropServices;

namespace LegacyFdbBridge
{
    /// <summary>
    /// Owns one unmanaged block laid out as the Firebird client's XSQLDA for the running bitness:
    /// a 20-byte header followed by 152-byte variable slots, or in 64-bit a header padded to 24
    /// bytes followed by 160-byte slots.
    /// Dispose frees the block and any data and indicator buffers found in its slots.
    /// </summary>
    internal sealed unsafe class XSqlDaDescriptor : IDisposable
    {
        /// <summary>
        /// Both sizes are picked once per process from IntPtr.Size, and every offset in Create,
        /// ReadVar and WriteVar follows from them.
        /// </summary>
        private static readonly int HeaderSize = IntPtr.Size == 8 ? 24 : 20;
        private static readonly int VarSize = IntPtr.Size == 8 ? 160 : 152;
        // The two pointers are 8 bytes in 64-bit, so every name length and name sits 8 bytes
        // further on than in 32-bit.
        private static readonly int NameShift = 2 * IntPtr.Size - 8;

        /// <summary>
        /// _varCount is the slot count after Create raises it to at least 1, and Dispose walks
        /// exactly this many slots.
        /// </summary>
        private readonly int _varCount;
        private readonly int _varSize;

        /// <summary>
        /// Pointer is the raw block address and is set to zero by Dispose, so anyone holding a copy
        /// must not use it after Dispose.
        /// </summary>
        public IntPtr Pointer { get; private set; }

        private XSqlDaDescriptor(IntPtr pointer, int varCount, int varSize)
        {
            Pointer = pointer;
            _varCount = varCount;
            _varSize = varSize;
        }

        public static XSqlDaDescriptor Create(int varCount)
        {
            // A count of zero or less still gets one slot, so the block is never just a header,
            // and sqln then reports 1 rather than the requested count.
            int normalized = Math.Max(1, varCount);
            // For example, in 32-bit 3 vars take 20 + 3 * 152 = 476 bytes, and 0 vars take
            // 20 + 152 = 172 bytes; in 64-bit 3 vars take 24 + 3 * 160 = 504 bytes.
            int totalSize = HeaderSize + normalized * VarSize;
            // AllocHGlobal does not zero memory, so the block is cleared: a slot that WriteVar
            // never filled then holds no pointers for Dispose to free.
            IntPtr ptr = Marshal.AllocHGlobal(totalSize);
            new Span<byte>((void*)ptr, totalSize).Clear();

            // The header is built as a managed value and written in one step, and in 64-bit bytes
            // 20 to 23 stay zero from the clear. sqln holds the slot capacity, sqldabc the whole
            // block size in bytes, and sqld starts at 0.
            XSqlDaHeader header = new XSqlDaHeader();
            header.version = 1;
            header.sqldabc = totalSize;
            header.sqln = (short)normalized;
            header.sqld = 0;
            header.sqldaid[0] = (byte)'X';
            header.sqldaid[1] = (byte)'S';
            header.sqldaid[2] = (byte)'Q';
            header.sqldaid[3] = (byte)'L';
            header.sqldaid[4] = (byte)'D';
            header.sqldaid[5] = (byte)'A';
            header.sqldaid[6] = (byte)' ';
            header.sqldaid[7] = (byte)' ';
            // fDeleteOld is false because the freshly cleared block holds no earlier structure
            // whose contents would need releasing.
            Marshal.StructureToPtr(header, ptr, false);

            return new XSqlDaDescriptor(ptr, normalized, VarSize);
        }

        public XSqlDaHeader ReadHeader()
        {
            // Returns a copy of the header, so editing the result does not change the block.
            return (XSqlDaHeader)Marshal.PtrToStructure(Pointer, typeof(XSqlDaHeader));
        }

        /// <summary>
        /// index is not checked, so it must lie between 0 and the slot count minus one, or the read
        /// falls outside the block.
        /// </summary>
        public XSqlVar ReadVar(int index)
        {
            // Slots are laid out back to back after the header. For example, slot 2 starts at 20 +
            // 2 * 152 = 324 in 32-bit, and at 24 + 2 * 160 = 344 in 64-bit.
            int offset = HeaderSize + index * _varSize;
            IntPtr varPtr = IntPtr.Add(Pointer, offset);

            XSqlVar value = new XSqlVar();
            value.sqltype = Marshal.ReadInt16(varPtr, 0);
            value.sqlscale = Marshal.ReadInt16(varPtr, 2);
            value.sqlsubtype = Marshal.ReadInt16(varPtr, 4);
            value.sqllen = Marshal.ReadInt16(varPtr, 6);
            // Pointers are read at their native width: in 32-bit sqldata is at 8 and sqlind at 12,
            // in 64-bit at 8 and 16, which is why every later offset adds NameShift.
            value.sqldata = ReadIntPtr(varPtr, 8);
            value.sqlind = ReadIntPtr(varPtr, 8 + IntPtr.Size);
            // ReadLength clamps each length to 0..32, so GetSqlName and GetAliasName never receive
            // a length beyond their 32-byte arrays; a stored 40, for example, reads back as 32.
            value.sqlname_length = ReadLength(varPtr, 16 + NameShift);
            value.relname_length = ReadLength(varPtr, 50 + NameShift);
            value.ownname_length = ReadLength(varPtr, 84 + NameShift);
            value.aliasname_length = ReadLength(varPtr, 118 + NameShift);

            // All 32 name bytes are copied whatever the length says, so bytes past the length come
            // across too.
            for (int i = 0; i < 32; i++)
            {
                value.sqlname[i] = Marshal.ReadByte(varPtr, 18 + NameShift + i);
            }

            for (int i = 0; i < 32; i++)
            {
                value.relname[i] = Marshal.ReadByte(varPtr, 52 + NameShift + i);
            }

            for (int i = 0; i < 32; i++)
            {
                value.ownname[i] = Marshal.ReadByte(varPtr, 86 + NameShift + i);
            }

            for (int i = 0; i < 32; i++)
            {
                value.aliasname[i] = Marshal.ReadByte(varPtr, 120 + NameShift + i);
            }

            return value;
        }

        /// <summary>
        /// WriteVar uses the same offsets and the same unchecked index as ReadVar. Any non-zero
        /// sqldata or sqlind written here passes to the descriptor, and Dispose frees it with
        /// FreeHGlobal. Those buffers must therefore come from AllocHGlobal, as AllocateBuffers
        /// does, and no pointer may sit in two slots.
        /// </summary>
        public void WriteVar(int index, XSqlVar value)
        {
            int offset = HeaderSize + index * _varSize;
            IntPtr varPtr = IntPtr.Add(Pointer, offset);

            Marshal.WriteInt16(varPtr, 0, value.sqltype);
            Marshal.WriteInt16(varPtr, 2, value.sqlscale);
            Marshal.WriteInt16(varPtr, 4, value.sqlsubtype);
            Marshal.WriteInt16(varPtr, 6, value.sqllen);
            WriteIntPtr(varPtr, 8, value.sqldata);
            WriteIntPtr(varPtr, 8 + IntPtr.Size, value.sqlind);
            // Lengths are written as given, without clamping; only reading clamps them.
            Marshal.WriteInt16(varPtr, 16 + NameShift, value.sqlname_length);
            Marshal.WriteInt16(varPtr, 50 + NameShift, value.relname_length);
            Marshal.WriteInt16(varPtr, 84 + NameShift, value.ownname_length);
            Marshal.WriteInt16(varPtr, 118 + NameShift, value.aliasname_length);

            for (int i = 0; i < 32; i++)
            {
                Marshal.WriteByte(varPtr, 18 + NameShift + i, value.sqlname[i]);
            }

            for (int i = 0; i < 32; i++)
            {
                Marshal.WriteByte(varPtr, 52 + NameShift + i, value.relname[i]);
            }

            for (int i = 0; i < 32; i++)
            {
                Marshal.WriteByte(varPtr, 86 + NameShift + i, value.ownname[i]);
            }

            for (int i = 0; i < 32; i++)
            {
                Marshal.WriteByte(varPtr, 120 + NameShift + i, value.aliasname[i]);
            }
        }

        public void Dispose()
        {
            // The early return makes repeated Dispose calls harmless.
            if (Pointer == IntPtr.Zero)
            {
                return;
            }

            // Every slot up to the capacity is visited, including ones never written, which read
            // as zero pointers thanks to the clear in Create.
            for (int i = 0; i < _varCount; i++)
            {
                XSqlVar value = ReadVar(i);
                if (value.sqldata != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(value.sqldata);
                    value.sqldata = IntPtr.Zero;
                }

                if (value.sqlind != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(value.sqlind);
                    value.sqlind = IntPtr.Zero;
                }
            }

            // The block is freed last, because ReadVar in the loop above still reads the slots
            // from it.
            Marshal.FreeHGlobal(Pointer);
            Pointer = IntPtr.Zero;
        }

        /// <summary>
        /// Reads a pointer-sized value, 8 bytes in 64-bit and 4 in 32-bit, matching the slot widths
        /// the offsets assume.
        /// </summary>
        private static IntPtr ReadIntPtr(IntPtr basePointer, int offset)
        {
            return IntPtr.Size == 8
                ? new IntPtr(Marshal.ReadInt64(basePointer, offset))
                : new IntPtr(Marshal.ReadInt32(basePointer, offset));
        }

        private static void WriteIntPtr(IntPtr basePointer, int offset, IntPtr value)
        {
            if (IntPtr.Size == 8)
            {
                Marshal.WriteInt64(basePointer, offset, value.ToInt64());
            }
            else
            {
                // In 32-bit an IntPtr is 32 bits wide, so ToInt32 holds the full value.
                Marshal.WriteInt32(basePointer, offset, value.ToInt32());
            }
        }

        /// <summary>
        /// Clamps a stored length into 0..32: -5 becomes 0, 33 becomes 32 and 12 stays 12.
        /// </summary>
        private static short ReadLength(IntPtr basePointer, int offset)
        {
            short value = Marshal.ReadInt16(basePointer, offset);
            if (value < 0)
            {
                return 0;
            }

            if (value > 32)
            {
                return 32;
            }

            return value;
        }
    }
}
