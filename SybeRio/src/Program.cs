/*
 * Runs one command per process against a hardware reader reached through a native library, and
 * prints the outcome as a single JSON object on standard output. The exit code is 0 for a known
 * command and 1 for an unknown one or an exception that escapes. Main first points the DLL search
 * path at the bundled native folder, then dispatches on the first argument to one operation
 * method. Most operations open the device, make their native calls, close the device in a finally
 * block and return a dictionary that carries the raw native result codes. The native read-progress
 * callback fills a static list, which the scan and read operations clear first and then copy into
 * their output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SybeRio
{
    internal static class Program
    {
        /// <summary>
        /// Adds the bundled native folder to the Windows DLL search path. The declarations below
        /// name their library by file name only, so it is resolved from that folder when it is
        /// first called.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetDllDirectory(string path);

        /// <summary>
        /// The native functions return int status codes. Every operation here treats an OpenDevice
        /// result of zero or below as failure to open, and copies the other codes into the JSON
        /// output without checking them.
        /// </summary>
        [DllImport("libJComm.dll")]
        private static extern int OpenDevice();

        [DllImport("libJComm.dll")]
        private static extern int OpenDeviceByType(int devType);

        [DllImport("libJComm.dll")]
        private static extern int CloseDevice();

        /// <summary>
        /// CharSet.Ansi makes strings cross to the native side as single-byte code-page text.
        /// </summary>
        [DllImport("libJComm.dll", CharSet = CharSet.Ansi)]
        private static extern int SetDeviceId(int deviceid, string authentication);

        /// <summary>
        /// Writes the downloaded records to the file at the given path; ReadRecords passes 0 as the
        /// second argument.
        /// </summary>
        [DllImport("libJComm.dll", CharSet = CharSet.Ansi)]
        private static extern int GetRecords(string filename, int encry);

        [DllImport("libJComm.dll")]
        private static extern int ClearRecords();

        [DllImport("libJComm.dll")]
        private static extern int SetFinger(int hasFinger);

        [DllImport("libJComm.dll")]
        private static extern int GetFinger();

        [DllImport("libJComm.dll")]
        private static extern int RemoveFinger(long guardid);

        [DllImport("libJComm.dll")]
        private static extern int RemoveAllFinger();

        /// <summary>
        /// The StringBuilder is marshalled as a writable buffer that the native call fills with
        /// fingerprint feature text. Its capacity sets how much space the native side is offered.
        /// </summary>
        [DllImport("libJComm.dll", CharSet = CharSet.Ansi)]
        private static extern int CollFingerEx(long guardid, StringBuilder fea, int alert);

        [DllImport("libJComm.dll", CharSet = CharSet.Ansi)]
        private static extern int SetAgent(string agent);

        [DllImport("libJComm.dll")]
        private static extern int GetDeviceId();

        [DllImport("libJComm.dll")]
        private static extern int Verify(int val);

        /// <summary>
        /// StdCall must match the way the native library invokes the progress callback. The two
        /// ints are stored as "total" and "current" for each event.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void OnReadData(int totalpackets, int currentpacket);

        [DllImport("libJComm.dll", CharSet = CharSet.Ansi)]
        private static extern int SetReadDataCallback([MarshalAs(UnmanagedType.FunctionPtr)] OnReadData readDataCallback);

        [DllImport("libJComm.dll")]
        private static extern int SetDateTime(int year, int month, int day, int hour, int minute, int second);

        /// <summary>
        /// The native call writes a pointer into dt. CaptureDeviceDateTimeSnapshot then reads 32
        /// bytes from wherever that pointer points.
        /// </summary>
        [DllImport("libJComm.dll")]
        private static extern int GetDateTime(ref IntPtr dt);

        private static int Main(string[] args)
        {
            // Passing false omits the UTF-8 byte-order mark, so the first bytes on standard output
            // are the JSON itself.
            Console.OutputEncoding = new UTF8Encoding(false);

            try
            {
                // With no argument the command defaults to "scan". Trimming and lowercasing let an
                // argument such as " READ " match "read".
                string command = args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "scan";
                // The bitness folder name appears twice in the path, so a 64-bit process looks
                // only in the x64 native build and a 32-bit process only in the x86 build.
                string sdkRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wm5000", Environment.Is64BitProcess ? "x64" : "x86", "WM-5000V4S-SDK-20230320", "demo", "cs", "demo", "JCommLibDemo", "bin", "Debug", "libs", Environment.Is64BitProcess ? "x64" : "x86");
                // This call must come before the first native call, because a DllImport library is
                // loaded lazily on that call. The returned bool is ignored, so a wrong folder only
                // shows up later as a load exception, which the catch below turns into JSON.
                SetDllDirectory(sdkRoot);

                // Each known command writes exactly one JSON object and returns 0, even when that
                // object reports "ok": false. Only the unknown-command fallback and the catch
                // block return 1.
                if (command == "read")
                {
                    WriteJson(ReadRecords());
                    return 0;
                }

                if (command == "clear")
                {
                    WriteJson(ClearRecordsOnly());
                    return 0;
                }

                if (command == "sync-time")
                {
                    WriteJson(SyncDateTimeOnly());
                    return 0;
                }

                if (command == "reset")
                {
                    WriteJson(ResetDeviceMaintenance());
                    return 0;
                }

                if (command == "probe")
                {
                    WriteJson(ProbeDeviceTypes());
                    return 0;
                }

                if (command == "fingerprint-probe")
                {
                    WriteJson(ProbeFingerprintSupport());
                    return 0;
                }

                if (command == "fingerprint-capture")
                {
                    // guardId and alert both default to 1 when their argument is missing or is not
                    // an integer. For example, "fingerprint-capture x" captures for guard 1.
                    long guardId = ParseLongArg(args, 1, 1);
                    int alert = ParseIntArg(args, 2, 1);
                    WriteJson(CaptureFingerprint(guardId, alert));
                    return 0;
                }

                if (command == "fingerprint-clear")
                {
                    // Here the default guard id is 0, unlike in fingerprint-capture.
                    long guardId = ParseLongArg(args, 1, 0);
                    WriteJson(ClearFingerprint(guardId));
                    return 0;
                }

                if (command == "fingerprint-clear-all")
                {
                    WriteJson(ClearAllFingerprints());
                    return 0;
                }

                if (command == "scan")
                {
                    WriteJson(ScanDevice());
                    return 0;
                }

                WriteJson(new Dictionary<string, object>
                {
                    { "ok", false },
                    { "error", "Commande inconnue" }
                });
                return 1;
            }
            catch (Exception ex)
            {
                // Any exception that escapes an operation ends here, including a failure to load
                // the native library or a missing entry point not caught inside the operation. The
                // full ToString text goes into "stack" alongside the message.
                WriteJson(new Dictionary<string, object>
                {
                    { "ok", false },
                    { "error", ex.Message },
                    { "stack", ex.ToString() }
                });
                return 1;
            }
        }

        /// <summary>
        /// OnReadDataImpl fills this list while the native library reports read progress.
        /// ScanDevice and ReadRecords clear it first and return a copy, so a later Clear cannot
        /// empty the list they returned.
        /// </summary>
        private static readonly List<Dictionary<string, int>> callbackEvents = new List<Dictionary<string, int>>();
        /// <summary>
        /// Keeping the delegate in a static field keeps it reachable for the garbage collector.
        /// That way the function pointer handed to SetReadDataCallback stays valid for as long as
        /// native code may call it.
        /// </summary>
        private static readonly OnReadData readCallback = OnReadDataImpl;

        /// <summary>
        /// Opens the device, reads its id and closes it again. ok is true whenever the open
        /// succeeded, even if reading the id threw and deviceId came back as -1.
        /// </summary>
        private static Dictionary<string, object> ScanDevice()
        {
            callbackEvents.Clear();

            int openResult = OpenDevice();
            if (openResult <= 0)
            {
                return new Dictionary<string, object>
                {
                    { "ok", false },
                    { "error", "Impossible d'ouvrir le lecteur" },
                    { "openResult", openResult }
                };
            }

            int deviceId = -1;
            try
            {
                deviceId = GetDeviceId();
            }
            catch
            {
                deviceId = -1;
            }
            finally
            {
                // CloseDevice runs whether or not GetDeviceId threw. Its own exceptions are
                // swallowed so that closing cannot replace the result being returned.
                try { CloseDevice(); } catch { }
            }

            return new Dictionary<string, object>
            {
                { "ok", true },
                { "openResult", openResult },
                { "deviceId", deviceId },
                { "callbackEvents", new List<Dictionary<string, int>>(callbackEvents) }
            };
        }

        /// <summary>
        /// Tries every way of opening the device, closing it after each attempt, and records each
        /// raw result. That gives one default open, 21 typed opens for types 0 through 20 and three
        /// opens with id and authentication, 25 entries in all. An exception from any native call
        /// aborts the probe and reaches Main's catch.
        /// </summary>
        private static Dictionary<string, object> ProbeDeviceTypes()
        {
            var attempts = new List<Dictionary<string, object>>();

            int byDefault = TryOpenDefault();
            // "type" holds a string for the default and id attempts and an int for the typed
            // attempts; Serialize writes the ints unquoted.
            attempts.Add(new Dictionary<string, object> { { "type", "OpenDevice" }, { "result", byDefault } });

            // Essai 0..20 pour détecter tous les codes acceptés.
            for (int type = 0; type <= 20; type++)
            {
                int result = TryOpenByType(type);
                attempts.Add(new Dictionary<string, object> { { "type", type }, { "result", result } });
            }

            // Essai direct SetDeviceId(12345678) + OpenDevice, car ce n'est pas un type entier 0..20.
            foreach (var auth in new[] { "", "12345678", "0000" })
            {
                // Every attempt reuses the same device id; only the authentication string changes
                // between the three entries.
                int result = TryOpenWithDeviceId(12345678, auth);
                attempts.Add(new Dictionary<string, object>
                {
                    { "type", "SetDeviceId(12345678) + OpenDevice" },
                    { "auth", auth },
                    { "result", result }
                });
            }

            return new Dictionary<string, object>
            {
                { "ok", true },
                { "attempts", attempts }
            };
        }

        /// <summary>
        /// Returns OpenDevice's code unchanged. The finally block closes the device even when
        /// opening failed or threw, so the next probe attempt starts from a closed device.
        /// </summary>
        private static int TryOpenDefault()
        {
            try
            {
                return OpenDevice();
            }
            finally
            {
                try { CloseDevice(); } catch { }
            }
        }

        private static int TryOpenByType(int devType)
        {
            try
            {
                return OpenDeviceByType(devType);
            }
            finally
            {
                try { CloseDevice(); } catch { }
            }
        }

        /// <summary>
        /// A null authentication becomes an empty string. If SetDeviceId returns zero or below, its
        /// code is returned and OpenDevice is skipped, so a result at or below zero may come from
        /// either call.
        /// </summary>
        private static int TryOpenWithDeviceId(int deviceId, string authentication)
        {
            try
            {
                int setRes = SetDeviceId(deviceId, authentication ?? string.Empty);
                if (setRes <= 0) return setRes;
                return OpenDevice();
            }
            finally
            {
                try { CloseDevice(); } catch { }
            }
        }

        /// <summary>
        /// Downloads the reader's records to a text file, reads the file back, and clears the
        /// records on the reader only after a good download. The Verify, GetDeviceId and
        /// ClearRecords results are reported, but none of them decides ok.
        /// </summary>
        private static Dictionary<string, object> ReadRecords()
        {
            callbackEvents.Clear();

            int openResult = OpenDevice();
            if (openResult <= 0)
            {
                // "callbackEvents" is included here as an empty list, so the failure output has
                // the same key as the success output.
                return new Dictionary<string, object>
                {
                    { "ok", false },
                    { "error", "Impossible d'ouvrir le lecteur" },
                    { "openResult", openResult },
                    { "callbackEvents", new List<Dictionary<string, int>>() }
                };
            }

            // The files go into a fixed folder under the user's temp path; CreateDirectory does
            // nothing if the folder already exists.
            string tempDir = Path.Combine(Path.GetTempPath(), "vellerix-wm5000");
            Directory.CreateDirectory(tempDir);
            // The file name carries local time down to the second in yyyyMMdd-HHmmss form. It is
            // formatted with the invariant culture so the digits do not depend on the system
            // culture.
            string recordsPath = Path.Combine(tempDir, string.Format(CultureInfo.InvariantCulture, "records-{0:yyyyMMdd-HHmmss}.txt", DateTime.Now));

            int verifyResult = 0;
            int recordsResult = 0;
            int clearResult = 0;
            int deviceId = -1;
            string recordsText = "";
            bool downloaded = false;

            try
            {
                // The callback is registered before GetRecords so that progress events from the
                // download land in callbackEvents.
                SetReadDataCallback(readCallback);
                verifyResult = Verify(1);
                deviceId = GetDeviceId();
                recordsResult = GetRecords(recordsPath, 0);

                // A missing file leaves downloaded false and recordsText empty. A file that exists
                // while GetRecords returned a negative code is still read and returned, but it
                // counts as not downloaded.
                if (File.Exists(recordsPath))
                {
                    downloaded = recordsResult >= 0;
                    // The file is read with the process default encoding rather than a fixed one,
                    // so how non-ASCII characters decode depends on the platform default.
                    recordsText = File.ReadAllText(recordsPath, Encoding.Default);
                }

                // Records on the reader are cleared only once the read step has produced the file
                // with no error code, so records that were not read stay on the reader.
                if (downloaded) clearResult = ClearRecords();
            }
            finally
            {
                try { CloseDevice(); } catch { }
            }

            // Splitting on CRLF, LF or CR covers any line ending, and lines that are blank after
            // trimming are dropped. For example, "A\r\n\r\n  B \n" gives ["A", "B"].
            var lines = new List<string>();
            foreach (string line in recordsText.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries))
            {
                string normalized = line.Trim();
                if (normalized.Length > 0) lines.Add(normalized);
            }

            // recordsPath is reported even when the file was never created. callbackEvents is
            // copied after the device is closed, so the copy holds every event from the download.
            return new Dictionary<string, object>
            {
                { "ok", downloaded },
                { "openResult", openResult },
                { "verifyResult", verifyResult },
                { "recordsResult", recordsResult },
                { "clearResult", clearResult },
                { "deviceId", deviceId },
                { "recordsPath", recordsPath },
                { "recordsText", recordsText },
                { "lines", lines },
                { "callbackEvents", new List<Dictionary<string, int>>(callbackEvents) }
            };
        }

        /// <summary>
        /// Clears the records without reading them first, then reads the device id. ok is true
        /// whenever the open succeeded; whether the clear worked shows only in clearResult.
        /// </summary>
        private static Dictionary<string, object> ClearRecordsOnly()
        {
            int openResult = OpenDevice();
            if (openResult <= 0)
            {
                return new Dictionary<string, object>
                {
                    { "ok", false },
                    { "error", "Impossible d'ouvrir le lecteur" },
                    { "openResult", openResult }
                };
            }

            int clearResult = 0;
            int deviceId = -1;

            try
            {
                clearResult = ClearRecords();
                try
                {
                    deviceId = GetDeviceId();
                }
                catch
                {
                    deviceId = -1;
                }
            }
            finally
            {
                try { CloseDevice(); } catch { }
            }

            return new Dictionary<string, object>
            {
                { "ok", true },
                { "openResult", openResult },
                { "clearResult", clearResult },
                { "deviceId", deviceId }
            };
        }

        /// <summary>
        /// Sets the reader clock to the PC's local time, then reads back a raw snapshot of the
        /// reader's clock. The time is sampled once, so the value sent and "requestedDateTime"
        /// always match. A Verify exception becomes -9998 and does not stop the sync, and ok is
        /// true whenever the open succeeded.
        /// </summary>
        private static Dictionary<string, object> SyncDateTimeOnly()
        {
            int openResult = OpenDevice();
            if (openResult <= 0)
            {
                return new Dictionary<string, object>
                {
                    { "ok", false },
                    { "error", "Impossible d'ouvrir le lecteur" },
                    { "openResult", openResult }
                };
            }

            int setDateTimeResult = 0;
            int verifyResult = 0;
            int deviceId = -1;
            int getDateTimeResult = 0;
            string previewHex = "";
            string previewAscii = "";
            string requestedDateTime = "";
            int requestedYear = 0;

            try
            {
                DateTime now = DateTime.Now;
                requestedDateTime = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                requestedYear = now.Year;

                try
                {
                    verifyResult = Verify(1);
                }
                catch
                {
                    verifyResult = -9998;
                }

                // SetDateTime is tried first with the four-digit year. If that returns zero or
                // below, it is retried with year % 100, the last two digits, so a year ending in
                // 07 is sent as 7. requestedYear follows whichever form was sent last, and
                // setDateTimeResult keeps the retry's code when the retry ran.
                setDateTimeResult = SetDateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                if (setDateTimeResult <= 0)
                {
                    requestedYear = now.Year % 100;
                    setDateTimeResult = SetDateTime(now.Year % 100, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                }

                // The snapshot is taken after the clock is set, so it shows what the reader holds
                // after the update.
                CaptureDeviceDateTimeSnapshot(out getDateTimeResult, out previewHex, out previewAscii);
                try
                {
                    deviceId = GetDeviceId();
                }
                catch
                {
                    deviceId = -1;
                }
            }
            finally
            {
                try { CloseDevice(); } catch { }
            }

            return new Dictionary<string, object>
            {
                { "ok", true },
                { "openResult", openResult },
                { "verifyResult", verifyResult },
                { "setDateTimeResult", setDateTimeResult },
                { "requestedDateTime", requestedDateTime },
                { "requestedYear", requestedYear },
                { "getDateTimeResult", getDateTimeResult },
                { "readerDateTimePreviewHex", previewHex },
                { "readerDateTimePreviewAscii", previewAscii },
                { "deviceId", deviceId }
            };
        }

        /// <summary>
        /// Runs Verify, clears all records without downloading them, waits 200 ms, then sets the
        /// clock and takes the same snapshot and id reads as SyncDateTimeOnly. The time is sampled
        /// after the pause, so the clock is set to the moment just before SetDateTime rather than
        /// to when the method started. ok is true whenever the open succeeded.
        /// </summary>
        private static Dictionary<string, object> ResetDeviceMaintenance()
        {
            int openResult = OpenDevice();
            if (openResult <= 0)
            {
                return new Dictionary<string, object>
                {
                    { "ok", false },
                    { "error", "Impossible d'ouvrir le lecteur" },
                    { "openResult", openResult }
                };
            }

            int clearResult = 0;
            int setDateTimeResult = 0;
            int verifyResult = 0;
            int deviceId = -1;
            int getDateTimeResult = 0;
            string previewHex = "";
            string previewAscii = "";
            string requestedDateTime = "";
            int requestedYear = 0;

            try
            {
                try
                {
                    verifyResult = Verify(1);
                }
                catch
                {
                    verifyResult = -9998;
                }

                clearResult = ClearRecords();
                Thread.Sleep(200);

                DateTime now = DateTime.Now;
                requestedDateTime = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                requestedYear = now.Year;

                // Uses the same year fallback as SyncDateTimeOnly: the four-digit year first, then
                // year % 100.
                setDateTimeResult = SetDateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                if (setDateTimeResult <= 0)
                {
                    requestedYear = now.Year % 100;
                    setDateTimeResult = SetDateTime(now.Year % 100, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                }

                CaptureDeviceDateTimeSnapshot(out getDateTimeResult, out previewHex, out previewAscii);
                try
                {
                    deviceId = GetDeviceId();
                }
                catch
                {
                    deviceId = -1;
                }
            }
            finally
            {
                try { CloseDevice(); } catch { }
            }

            return new Dictionary<string, object>
            {
                { "ok", true },
                { "openResult", openResult },
                { "clearResult", clearResult },
                { "verifyResult", verifyResult },
                { "setDateTimeResult", setDateTimeResult },
                { "requestedDateTime", requestedDateTime },
                { "requestedYear", requestedYear },
                { "getDateTimeResult", getDateTimeResult },
                { "readerDateTimePreviewHex", previewHex },
                { "readerDateTimePreviewAscii", previewAscii },
                { "deviceId", deviceId }
            };
        }

        /// <summary>
        /// All three out values are set on every path. They start as 0 and empty strings and then
        /// take the native code. If any managed exception occurs while calling or copying, they
        /// become -9997 and empty previews.
        /// </summary>
        private static void CaptureDeviceDateTimeSnapshot(out int getDateTimeResult, out string previewHex, out string previewAscii)
        {
            getDateTimeResult = 0;
            previewHex = "";
            previewAscii = "";

            IntPtr ptr = IntPtr.Zero;
            try
            {
                getDateTimeResult = GetDateTime(ref ptr);
                // A null pointer ends the method here with the native code kept and both previews
                // empty.
                if (ptr == IntPtr.Zero)
                {
                    return;
                }

                // Exactly 32 bytes are always copied from the pointer, whatever code the native
                // call returned.
                byte[] bytes = new byte[32];
                Marshal.Copy(ptr, bytes, 0, bytes.Length);
                // BitConverter produces uppercase pairs joined by dashes, such as "0A-1F";
                // replacing the dashes gives "0A 1F".
                previewHex = BitConverter.ToString(bytes).Replace("-", " ");

                StringBuilder sb = new StringBuilder();
                foreach (byte b in bytes)
                {
                    // Printable ASCII from 32 through 126 is kept and every other byte is shown as
                    // '.', so the preview always has 32 characters, one per byte.
                    sb.Append(b >= 32 && b <= 126 ? (char)b : '.');
                }
                previewAscii = sb.ToString();
            }
            catch
            {
                getDateTimeResult = -9997;
                previewHex = "";
                previewAscii = "";
            }
        }

        /// <summary>
        /// Tests whether the loaded library exports GetFinger. Only EntryPointNotFoundException is
        /// mapped to -9999, and "supported" is false when fingerResult is -9999. Other exceptions
        /// from GetFinger are not caught here; they reach Main after the device is closed.
        /// </summary>
        private static Dictionary<string, object> ProbeFingerprintSupport()
        {
            int openResult = OpenDevice();
            if (openResult <= 0)
            {
                return new Dictionary<string, object>
                {
                    { "ok", false },
                    { "supported", false },
                    { "error", "Impossible d'ouvrir le lecteur" },
                    { "openResult", openResult }
                };
            }

            int fingerResult = 0;
            int deviceId = -1;

            try
            {
                try
                {
                    fingerResult = GetFinger();
                }
                catch (EntryPointNotFoundException)
                {
                    fingerResult = -9999;
                }

                try
                {
                    deviceId = GetDeviceId();
                }
                catch
                {
                    deviceId = -1;
                }
            }
            finally
            {
                try { CloseDevice(); } catch { }
            }

            return new Dictionary<string, object>
            {
                { "ok", true },
                { "supported", fingerResult != -9999 },
                { "openResult", openResult },
                { "fingerResult", fingerResult },
                { "deviceId", deviceId }
            };
        }

        /// <summary>
        /// Runs Verify and SetFinger(1), reads GetFinger, then captures a fingerprint feature for
        /// guardId with the given alert value. A missing SetFinger or GetFinger export becomes
        /// -9999 without stopping the capture. An exception from CollFingerEx is not caught here
        /// and reaches Main after the device is closed.
        /// </summary>
        private static Dictionary<string, object> CaptureFingerprint(long guardId, int alert)
        {
            int openResult = OpenDevice();
            if (openResult <= 0)
            {
                return new Dictionary<string, object>
                {
                    { "ok", false },
                    { "supported", false },
                    { "error", "Impossible d'ouvrir le lecteur" },
                    { "openResult", openResult }
                };
            }

            // This is the output buffer for CollFingerEx, and its capacity of 4096 is the space
            // offered to the native side.
            StringBuilder fea = new StringBuilder(4096);
            int verifyResult = 0;
            int setFingerResult = 0;
            int captureResult = 0;
            int fingerResult = 0;
            int deviceId = -1;

            try
            {
                try { verifyResult = Verify(1); } catch { verifyResult = -9998; }
                try { setFingerResult = SetFinger(1); } catch (EntryPointNotFoundException) { setFingerResult = -9999; }
                try { fingerResult = GetFinger(); } catch (EntryPointNotFoundException) { fingerResult = -9999; }
                captureResult = CollFingerEx(guardId, fea, alert);
                try { deviceId = GetDeviceId(); } catch { deviceId = -1; }
            }
            finally
            {
                try { CloseDevice(); } catch { }
            }

            // ok depends only on captureResult being zero or above, and "supported" is true even
            // when SetFinger or GetFinger came back as -9999. featureLength is the character count
            // of the returned text, not the buffer capacity.
            return new Dictionary<string, object>
            {
                { "ok", captureResult >= 0 },
                { "supported", true },
                { "openResult", openResult },
                { "verifyResult", verifyResult },
                { "setFingerResult", setFingerResult },
                { "captureResult", captureResult },
                { "fingerResult", fingerResult },
                { "deviceId", deviceId },
                { "guardId", guardId },
                { "feature", fea.ToString() },
                { "featureLength", fea.Length }
            };
        }

        /// <summary>
        /// Removes the stored fingerprint for one guard id, and ok follows removeResult being zero
        /// or above. An exception from RemoveFinger propagates after the device is closed.
        /// </summary>
        private static Dictionary<string, object> ClearFingerprint(long guardId)
        {
            int openResult = OpenDevice();
            if (openResult <= 0)
            {
                return new Dictionary<string, object>
                {
                    { "ok", false },
                    { "supported", false },
                    { "error", "Impossible d'ouvrir le lecteur" },
                    { "openResult", openResult }
                };
            }

            int removeResult = 0;
            int deviceId = -1;
            try
            {
                removeResult = RemoveFinger(guardId);
                try { deviceId = GetDeviceId(); } catch { deviceId = -1; }
            }
            finally
            {
                try { CloseDevice(); } catch { }
            }

            return new Dictionary<string, object>
            {
                { "ok", removeResult >= 0 },
                { "supported", true },
                { "openResult", openResult },
                { "removeResult", removeResult },
                { "deviceId", deviceId },
                { "guardId", guardId }
            };
        }

        /// <summary>
        /// Has the same shape as ClearFingerprint but removes every stored fingerprint, so no guard
        /// id appears in the output.
        /// </summary>
        private static Dictionary<string, object> ClearAllFingerprints()
        {
            int openResult = OpenDevice();
            if (openResult <= 0)
            {
                return new Dictionary<string, object>
                {
                    { "ok", false },
                    { "supported", false },
                    { "error", "Impossible d'ouvrir le lecteur" },
                    { "openResult", openResult }
                };
            }

            int removeResult = 0;
            int deviceId = -1;
            try
            {
                removeResult = RemoveAllFinger();
                try { deviceId = GetDeviceId(); } catch { deviceId = -1; }
            }
            finally
            {
                try { CloseDevice(); } catch { }
            }

            return new Dictionary<string, object>
            {
                { "ok", removeResult >= 0 },
                { "supported", true },
                { "openResult", openResult },
                { "removeResult", removeResult },
                { "deviceId", deviceId }
            };
        }

        /// <summary>
        /// Returns the default when the argument is absent, not an integer or out of range for
        /// long. NumberStyles.Integer allows surrounding whitespace and a leading sign, so " -5 "
        /// parses to -5.
        /// </summary>
        private static long ParseLongArg(string[] args, int index, long defaultValue)
        {
            if (args == null || args.Length <= index) return defaultValue;
            long value;
            return long.TryParse(args[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Follows the same rules as ParseLongArg but for int, so "3000000000" overflows and yields
        /// the default.
        /// </summary>
        private static int ParseIntArg(string[] args, int index, int defaultValue)
        {
            if (args == null || args.Length <= index) return defaultValue;
            int value;
            return int.TryParse(args[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Appends one entry per native progress report, in the order the reports arrive. Nothing
        /// trims the list until the next ScanDevice or ReadRecords call clears it.
        /// </summary>
        private static void OnReadDataImpl(int totalpackets, int currentpacket)
        {
            callbackEvents.Add(new Dictionary<string, int>
            {
                { "total", totalpackets },
                { "current", currentpacket }
            });
        }

        /// <summary>
        /// Writes the JSON text plus a newline, so each command produces one line of output.
        /// </summary>
        private static void WriteJson(object value)
        {
            Console.WriteLine(Serialize(value));
        }

        /// <summary>
        /// Hand-written JSON writer for the value shapes built in this file, where the order of the
        /// checks matters. Strings are handled before the collection branches, and the two
        /// dictionary types before the enumerables. Types not listed, such as byte or ulong, fall
        /// through to the last line and come out quoted, so a byte 5 becomes "5".
        /// </summary>
        private static string Serialize(object value)
        {
            if (value == null) return "null";

            if (value is string) return "\"" + EscapeJson((string)value) + "\"";
            if (value is bool) return (bool)value ? "true" : "false";
            // The invariant culture keeps '.' as the decimal separator, so 1.5 never prints as
            // 1,5.
            if (value is int || value is long || value is short || value is ushort || value is uint || value is double || value is float || value is decimal)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            if (value is Dictionary<string, object>)
            {
                Dictionary<string, object> dict = (Dictionary<string, object>)value;
                StringBuilder sb = new StringBuilder();
                sb.Append("{");
                bool first = true;
                foreach (KeyValuePair<string, object> kv in dict)
                {
                    if (!first) sb.Append(",");
                    first = false;
                    // Keys come out in the dictionary's enumeration order, and each value is
                    // serialized recursively.
                    sb.Append("\"").Append(EscapeJson(kv.Key)).Append("\":").Append(Serialize(kv.Value));
                }
                sb.Append("}");
                return sb.ToString();
            }

            // Progress entries from callbackEvents are written here with their int values
            // unquoted.
            if (value is Dictionary<string, int>)
            {
                Dictionary<string, int> dict = (Dictionary<string, int>)value;
                StringBuilder sb = new StringBuilder();
                sb.Append("{");
                bool first = true;
                foreach (KeyValuePair<string, int> kv in dict)
                {
                    if (!first) sb.Append(",");
                    first = false;
                    sb.Append("\"").Append(EscapeJson(kv.Key)).Append("\":").Append(kv.Value.ToString(CultureInfo.InvariantCulture));
                }
                sb.Append("}");
                return sb.ToString();
            }

            // A List<string> such as "lines" is handled here. A null item becomes "" because
            // EscapeJson returns an empty string for null.
            if (value is IEnumerable<string>)
            {
                IEnumerable<string> list = (IEnumerable<string>)value;
                StringBuilder sb = new StringBuilder();
                sb.Append("[");
                bool first = true;
                foreach (string item in list)
                {
                    if (!first) sb.Append(",");
                    first = false;
                    sb.Append("\"").Append(EscapeJson(item)).Append("\"");
                }
                sb.Append("]");
                return sb.ToString();
            }

            // Copies of callbackEvents are handled here, ahead of the IEnumerable<object> branch,
            // which would also match them through covariance.
            if (value is IEnumerable<Dictionary<string, int>>)
            {
                IEnumerable<Dictionary<string, int>> list = (IEnumerable<Dictionary<string, int>>)value;
                StringBuilder sb = new StringBuilder();
                sb.Append("[");
                bool first = true;
                foreach (Dictionary<string, int> item in list)
                {
                    if (!first) sb.Append(",");
                    first = false;
                    sb.Append(Serialize(item));
                }
                sb.Append("]");
                return sb.ToString();
            }

            // Lists of reference types, such as the probe's List<Dictionary<string, object>>,
            // match here through covariance, and each item is serialized recursively.
            if (value is IEnumerable<object>)
            {
                IEnumerable<object> list = (IEnumerable<object>)value;
                StringBuilder sb = new StringBuilder();
                sb.Append("[");
                bool first = true;
                foreach (object item in list)
                {
                    if (!first) sb.Append(",");
                    first = false;
                    sb.Append(Serialize(item));
                }
                sb.Append("]");
                return sb.ToString();
            }

            // Any other type falls back to its invariant string form, written as a quoted string.
            return "\"" + EscapeJson(Convert.ToString(value, CultureInfo.InvariantCulture)) + "\"";
        }

        private static string EscapeJson(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;

            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
