/*
 * Attaches to the database file named by the first argument via the native Firebird client,
 * reports the return code, SQL code and handle on stderr, then detaches.
 */
using System;
using System.Runtime.InteropServices;
public static class FbMini {
  [DllImport("fbclient.dll", CallingConvention=CallingConvention.Cdecl)]
  static extern int isc_attach_database(int[] sv, short fileLen, byte[] fileName, ref IntPtr db, short dpbLen, byte[] dpb);
  [DllImport("fbclient.dll", CallingConvention=CallingConvention.Cdecl)]
  static extern int isc_detach_database(int[] sv, ref IntPtr db);
  [DllImport("fbclient.dll", CallingConvention=CallingConvention.Cdecl)]
  static extern int isc_sqlcode(int[] sv);
  public static int Main(string[] args) {
    // The NUL terminates the name for native code; the length passed on attach excludes it.
    byte[] fileName = System.Text.Encoding.ASCII.GetBytes(args[0] + "\0");
    // The status vector is 20 ISC_STATUS, which the client makes pointer-sized.
    int[] sv = new int[20 * IntPtr.Size / sizeof(int)];
    IntPtr db = IntPtr.Zero;
    Console.Error.WriteLine("start");
    // An empty parameter buffer sends no options.
    int rc = isc_attach_database(sv, (short)(fileName.Length - 1), fileName, ref db, 0, new byte[0]);
    Console.Error.WriteLine("rc=" + rc + " sql=" + isc_sqlcode(sv) + " handle=" + db);
    if (db != IntPtr.Zero) isc_detach_database(sv, ref db);
    // Exits 0 whatever the attach result.
    return 0;
  }
}
