using System.Text;

namespace LegacyFdbBridge
{
    internal static unsafe class FirebirdLegacyExporter
    {
        /// <summary>
        /// Reads exactly length bytes at start as text; a name array holds 32 bytes, of which its
        /// length field says how many are the name.
        /// </summary>
        public static string ReadFixedText(byte* start, short length)
        {
            return Encoding.UTF8.GetString(start, length);
        }
    }
}
