/*
 * Checks XSqlDaDescriptor and XSqlVar against the byte layout the Firebird client expects, with
 * the sizes computed for the process's pointer size. The tests cover the header that Create writes
 * and slots that round-trip through WriteVar and ReadVar. They also check that those slots sit at
 * the client's raw offsets, how AllocateBuffers sizes and reuses buffers, how stored name lengths
 * are clamped on read, and that Dispose can be called twice.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using LegacyFdbBridge;
using Xunit;

namespace Tests
{
    public unsafe class LegacyFdbBridgeTests
    {
        // The Firebird client's XSQLDA layout for the running bitness.
        private static readonly int HeaderSize = IntPtr.Size == 8 ? 24 : 20;
        /// <summary>
        /// A slot is 160 bytes with 8-byte pointers and 152 with 4-byte ones; the two pointers
        /// account for the eight-byte difference.
        /// </summary>
        private static readonly int VarSize = IntPtr.Size == 8 ? 160 : 152;
        /// <summary>
        /// Eight bytes of leading fields and then the sqldata and sqlind pointers come before the
        /// name length, so it sits at 24 on 64-bit and at 16 on 32-bit.
        /// </summary>
        private static readonly int NameLengthOffset = 8 + 2 * IntPtr.Size;

        /// <summary>
        /// Copies each char as a single byte, so only ASCII names keep their text.
        /// </summary>
        private static XSqlVar MakeVar(short type, short length, string name, string alias)
        {
            XSqlVar value = new XSqlVar();
            value.sqltype = type;
            value.sqllen = length;
            value.sqlname_length = (short)name.Length;
            value.aliasname_length = (short)alias.Length;
            for (int i = 0; i < name.Length; i++) value.sqlname[i] = (byte)name[i];
            for (int i = 0; i < alias.Length; i++) value.aliasname[i] = (byte)alias[i];
            return value;
        }

        [Fact]
        public void CreateWritesTheHeaderAndKeepsOneSlotForNoColumns()
        {
            using (XSqlDaDescriptor descriptor = XSqlDaDescriptor.Create(2))
            {
                XSqlDaHeader header = descriptor.ReadHeader();
                Assert.Equal(1, header.version);
                Assert.Equal("XSQLDA  ", Encoding.ASCII.GetString(header.sqldaid, 8));
                // For two columns this is 24 + 2 × 160 = 344 bytes on 64-bit.
                Assert.Equal(HeaderSize + 2 * VarSize, header.sqldabc);
                Assert.Equal(2, header.sqln);
                Assert.Equal(0, header.sqld);
                // The block starts zeroed, so an unwritten slot holds no pointers.
                Assert.Equal(IntPtr.Zero, descriptor.ReadVar(1).sqldata);
            }

            // Zero columns still gets one slot, so sqln reads 1 and the size covers the header
            // plus one slot.
            using (XSqlDaDescriptor descriptor = XSqlDaDescriptor.Create(0))
            {
                Assert.Equal(1, descriptor.ReadHeader().sqln);
                Assert.Equal(HeaderSize + VarSize, descriptor.ReadHeader().sqldabc);
            }
        }

        [Fact]
        public void WrittenSlotsReadBackAtTheClientOffsets()
        {
            using (XSqlDaDescriptor descriptor = XSqlDaDescriptor.Create(2))
            {
                XSqlVar first = MakeVar(497, 4, "ID", "ID");
                XSqlVar second = MakeVar(449, 20, "NAME", "GUARD_NAME");
                // Buffers are allocated first, so the pointers compared after the round trip are
                // real, nonzero values.
                first.AllocateBuffers();
                second.AllocateBuffers();
                descriptor.WriteVar(0, first);
                descriptor.WriteVar(1, second);

                XSqlVar zero = descriptor.ReadVar(0);
                XSqlVar one = descriptor.ReadVar(1);
                Assert.Equal(first.sqldata, zero.sqldata);
                Assert.Equal(first.sqlind, zero.sqlind);
                Assert.Equal(second.sqldata, one.sqldata);
                Assert.Equal(second.sqlind, one.sqlind);
                Assert.Equal(497, zero.sqltype);
                Assert.Equal(4, zero.sqllen);
                Assert.Equal(449, one.sqltype);
                Assert.Equal(20, one.sqllen);
                Assert.Equal("ID", zero.GetSqlName());
                Assert.Equal("NAME", one.GetSqlName());
                Assert.Equal("GUARD_NAME", one.GetAliasName());

                // Slot 1 as the client sees it: pointers at 8 and 8 + pointer size, names after them.
                IntPtr slot = IntPtr.Add(descriptor.Pointer, HeaderSize + VarSize);
                Assert.Equal(second.sqldata, Marshal.ReadIntPtr(slot, 8));
                Assert.Equal(second.sqlind, Marshal.ReadIntPtr(slot, 8 + IntPtr.Size));
                Assert.Equal(4, Marshal.ReadInt16(slot, NameLengthOffset));
                Assert.Equal("NAME", Marshal.PtrToStringAnsi(IntPtr.Add(slot, NameLengthOffset + 2), 4));
                // The alias length lies 102 bytes past the name length, and the alias text starts
                // 2 bytes after that.
                Assert.Equal(10, Marshal.ReadInt16(slot, NameLengthOffset + 102));
                Assert.Equal("GUARD_NAME", Marshal.PtrToStringAnsi(IntPtr.Add(slot, NameLengthOffset + 104), 10));
            }
        }

        [Fact]
        public void AllocateBuffersSizesByTypeAndKeepsExistingBuffers()
        {
            XSqlVar text = MakeVar(449, 10, "", "");
            text.AllocateBuffers();
            // For type 449 with length 10, the first twelve data bytes and the 2-byte indicator
            // all read as zero.
            for (int i = 0; i < 12; i++) Assert.Equal(0, Marshal.ReadByte(text.sqldata, i));
            Assert.Equal(0, Marshal.ReadInt16(text.sqlind));

            // A length of 0 still yields a real data buffer, whose first byte is zero.
            XSqlVar empty = MakeVar(496, 0, "", "");
            empty.AllocateBuffers();
            Assert.NotEqual(IntPtr.Zero, empty.sqldata);
            Assert.Equal(0, Marshal.ReadByte(empty.sqldata));

            // A second call with sqldata already set leaves the pointer as it was.
            IntPtr existing = text.sqldata;
            text.AllocateBuffers();
            Assert.Equal(existing, text.sqldata);

            // Neither variable was written into a descriptor, so the test releases their buffers
            // itself.
            foreach (IntPtr buffer in new[] { text.sqldata, text.sqlind, empty.sqldata, empty.sqlind }) Marshal.FreeHGlobal(buffer);
        }

        [Fact]
        public void NamesReadTheirStoredLengthClampedTo32()
        {
            using (XSqlDaDescriptor descriptor = XSqlDaDescriptor.Create(1))
            {
                string longName = new string('N', 32);
                XSqlVar value = MakeVar(496, 4, longName, "ALIAS");
                // The stored length claims 40 bytes, more than the 32 written. Reading it back
                // must return exactly the 32 characters.
                value.sqlname_length = 40;
                descriptor.WriteVar(0, value);

                XSqlVar read = descriptor.ReadVar(0);
                Assert.Equal(longName, read.GetSqlName());
                Assert.Equal("ALIAS", read.GetAliasName());
            }
        }

        [Fact]
        public void DisposeFreesOnceAndThenDoesNothing()
        {
            XSqlDaDescriptor descriptor = XSqlDaDescriptor.Create(2);
            XSqlVar value = MakeVar(448, 8, "NAME", "NAME");
            value.AllocateBuffers();
            descriptor.WriteVar(0, value);

            descriptor.Dispose();
            // After Dispose, Pointer is zero, and the second call must complete without throwing.
            Assert.Equal(IntPtr.Zero, descriptor.Pointer);
            descriptor.Dispose();
        }
    }
}
