/*
 * Fills a two-column descriptor the way a statement prepare would, gives each column data and
 * indicator buffers, and prints the header and every column to the console. MakeVar builds each
 * column value and copies its names in as ASCII bytes. Main writes the values into their slots,
 * then reads each one back, allocates its buffers and writes it again, so the buffer pointers end
 * up stored in the descriptor block itself.
 */
using System;
using System.Text;
using LegacyFdbBridge;

namespace LegacyFdbBridge.Example
{
    /// <summary>
    /// Builds a descriptor for two columns, fills it as a prepare would, and prints it back.
    /// </summary>
    internal static unsafe class Program
    {
        private static int Main()
        {
            using (XSqlDaDescriptor descriptor = XSqlDaDescriptor.Create(2))
            {
                descriptor.WriteVar(0, MakeVar(497, 4, "ID", "ID"));
                descriptor.WriteVar(1, MakeVar(449, 20, "NAME", "GUARD_NAME"));

                // XSqlVar holds fixed-size buffers, so it is a struct and the local is a copy.
                // AllocateBuffers changes only that copy, which is why WriteVar must store it
                // again.
                for (int i = 0; i < 2; i++)
                {
                    XSqlVar value = descriptor.ReadVar(i);
                    value.AllocateBuffers();
                    descriptor.WriteVar(i, value);
                }

                XSqlDaHeader header = descriptor.ReadHeader();
                // sqldabc is the block's byte size: the header plus one slot per column, 24 + 2 ×
                // 160 = 344 in a 64-bit process.
                Console.WriteLine("sqln=" + header.sqln + " sqldabc=" + header.sqldabc);
                for (int i = 0; i < header.sqln; i++)
                {
                    XSqlVar value = descriptor.ReadVar(i);
                    Console.WriteLine("column " + i + ": name=" + value.GetSqlName() + " alias=" + value.GetAliasName()
                        + " type=" + value.sqltype + " length=" + value.sqllen
                        + " buffers=" + (value.sqldata != IntPtr.Zero && value.sqlind != IntPtr.Zero ? "set" : "unset"));
                }
            }

            return 0;
        }

        private static XSqlVar MakeVar(short type, short length, string name, string alias)
        {
            XSqlVar value = new XSqlVar();
            value.sqltype = type;
            value.sqllen = length;
            // Each name is stored as its encoded bytes plus a separate length taken from the byte
            // count; no terminator is written.
            byte[] nameBytes = Encoding.ASCII.GetBytes(name);
            byte[] aliasBytes = Encoding.ASCII.GetBytes(alias);
            value.sqlname_length = (short)nameBytes.Length;
            value.aliasname_length = (short)aliasBytes.Length;
            for (int i = 0; i < nameBytes.Length; i++)
            {
                value.sqlname[i] = nameBytes[i];
            }

            for (int i = 0; i < aliasBytes.Length; i++)
            {
                value.aliasname[i] = aliasBytes[i];
            }

            return value;
        }
    }
}
