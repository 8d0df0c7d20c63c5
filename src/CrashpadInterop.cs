/*
 * A P/Invoke layer over the native crash reporting DLL that implements ICrashpadInterop. Most
 * members forward straight to the Cdecl imports in NativeMethods. The rest convert between managed
 * and native shapes: a dictionary becomes parallel key and value arrays, caller-filled byte
 * buffers become strings, and native-allocated string arrays are copied into a dictionary and
 * freed. CrashReportingDll names the module that each import binds to, and CrashReporter uses it
 * to find the file on disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Google.Play.Games.CrashReport
{
    public class CrashpadInterop : ICrashpadInterop
    {
        /// <summary>
        /// The pipe name's capacity in bytes; GetString adds one more byte for the terminator.
        /// </summary>
        private const int MaxPathLength = 260;
        /// <summary>
        /// GetString turns this into a 37-byte buffer: 36 ASCII characters plus the terminator.
        /// </summary>
        private const int ClientIdLength = 36;
        internal const string CrashReportingDll = "CrashReporting.dll";

        public void UpdateAnnotation(string key, string value) => NativeMethods.UpdateAnnotation(key, value);

        public void UpdateStackTraces(string value) => NativeMethods.UpdateStackTraces(value);

        public bool RedirectStderr(string productName, string filename) => NativeMethods.RedirectStderr(productName, filename);

        public bool DumpStatus(out int numPending, out int numUploaded, out int numSkipped) => NativeMethods.DumpStatus(out numPending, out numUploaded, out numSkipped);

        public bool RegisterCrashHandler(string productName, string hpeVersion, string productId, string handlerPath, string[] processAnnotationsKeys, string[] processAnnotationsValues, uint processAnnotationsSize, string[] processAttachments, uint processAttachmentsSize) =>
            NativeMethods.RegisterCrashHandler(productName, hpeVersion, productId, handlerPath,
                processAnnotationsKeys, processAnnotationsValues, processAnnotationsSize,
                processAttachments, processAttachmentsSize);

        public void GetIpcPipeName(byte[] buf, uint bufsize) => NativeMethods.GetIpcPipeName(buf, bufsize);

        public void GetClientId(byte[] buf, uint bufsize) => NativeMethods.GetClientId(buf, bufsize);

        public uint GetAnnotations(out nint keysArray, out nint valuesArray) => NativeMethods.GetAnnotations(out keysArray, out valuesArray);

        public bool RegisterWerModule(string dllPath) => NativeMethods.RegisterWerModule(dllPath);

        public void SendSimulatedCrashReport() => NativeMethods.SendSimulatedCrashReport();

        public bool AttachExistingCrashHandlerWithVersion(string pipeName, string productName, string hpeVersion) =>
            NativeMethods.AttachExistingCrashHandlerWithVersion(pipeName, productName, hpeVersion);

        /// <summary>
        /// Splits the annotations into key and value arrays and passes the counts explicitly,
        /// because a marshalled string array carries no length. The key at each index is meant to
        /// pair with the value at the same index.
        /// </summary>
        public bool RegisterCrashHandler(string productName,
                                         string hpeVersion,
                                         string productId,
                                         string handlerPath,
                                         IReadOnlyDictionary<string, string> processAnnotations,
                                         IList<string> processAttachments)
        {
            var keys = processAnnotations.Keys.ToArray();
            var values = processAnnotations.Values.ToArray();
            var attachments = processAttachments.ToArray();

            return RegisterCrashHandler(productName, 
                                        hpeVersion, 
                                        productId, 
                                        handlerPath,
                                        keys, 
                                        values, 
                                        (uint)processAnnotations.Count,
                                        attachments, 
                                        (uint)processAttachments.Count);
        }

        /// <summary>
        /// Decoded as UTF-8, unlike the client id, which is decoded as ASCII.
        /// </summary>
        public string GetCrashIpcPipename()
        {
            return GetString(GetIpcPipeName, MaxPathLength, Encoding.UTF8);
        }

        public string GetClientId()
        {
            return GetString(GetClientId, ClientIdLength, Encoding.ASCII);
        }

        /// <summary>
        /// The native side returns a count and two arrays of string pointers. UnmarshallStrings
        /// takes ownership of both arrays and frees them. Duplicate or null keys make ToDictionary
        /// throw.
        /// </summary>
        public IDictionary<string, string> GetAnnotations()
        {
            var count = (int)GetAnnotations(out var keysArray, out var valuesArray);

            var keys = UnmarshallStrings(keysArray, count);
            var values = UnmarshallStrings(valuesArray, count);

            return Enumerable.Range(0, count).ToDictionary(i => keys[i], i => values[i]);
        }

        /// <summary>
        /// Passes a zeroed buffer one byte longer than maxStringLength and decodes up to the first
        /// zero byte. A buffer filled with no zero (IndexOf gives -1), or one starting with zero
        /// (gives 0), yields an empty string.
        /// </summary>
        private static string GetString(Action<byte[], uint> getter, int maxStringLength, Encoding encoding)
        {
            var buf = new byte[maxStringLength + 1];
            getter(buf, (uint)buf.Length);

            var stopPos = Array.IndexOf(buf, (byte)0);

            if (stopPos <= 0)
                return "";

            return encoding.GetString(buf, 0, stopPos);
        }

        /// <summary>
        /// Copies count pointers out of the native array and frees the array, then reads each entry
        /// as an ANSI string and frees it. The memory must come from an allocator compatible with
        /// CoTaskMemFree. ToList forces the lazy Select, so each string is freed here and exactly
        /// once.
        /// </summary>
        private static List<string> UnmarshallStrings(nint p, int count)
        {
            var stringPointers = new nint[count];
            Marshal.Copy(p, stringPointers, 0, count);
            Marshal.FreeCoTaskMem(p);

            return stringPointers.Select(sp =>
            {
                var str = Marshal.PtrToStringAnsi(sp);
                Marshal.FreeCoTaskMem(sp);
                return str;
            }).ToList();
        }

        /// <summary>
        /// Every import uses Cdecl. Strings are sent as ANSI (LPStr), except in
        /// RegisterCrashHandler, where CharSet.Unicode sends UTF-16. U1 marks a bool return as a
        /// single byte.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport(CrashReportingDll, EntryPoint = "update_annotation", CallingConvention = CallingConvention.Cdecl)]
            public static extern void UpdateAnnotation([MarshalAs(UnmanagedType.LPStr)] string key, [MarshalAs(UnmanagedType.LPStr)] string value);

            [DllImport(CrashReportingDll, EntryPoint = "update_stack_traces", CallingConvention = CallingConvention.Cdecl)]
            public static extern void UpdateStackTraces([MarshalAs(UnmanagedType.LPStr)] string value);

            [DllImport(CrashReportingDll, EntryPoint = "redirect_stderr", CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.U1)]
            public static extern bool RedirectStderr([MarshalAs(UnmanagedType.LPStr)] string productName, [MarshalAs(UnmanagedType.LPStr)] string filename);

            [DllImport(CrashReportingDll, EntryPoint = "dump_status", CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.U1)]
            public static extern bool DumpStatus(out int numPending, out int numUploaded, out int numSkipped);

            [DllImport(CrashReportingDll, EntryPoint = "register_crash_handler", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.U1)]
            public static extern bool RegisterCrashHandler(string productName,
                                                           string hpeVersion, string productId, string handlerPath,
                                                           string[] processAnnotationsKeys,
                                                           string[] processAnnotationsValues,
                                                           uint processAnnotationsSize,
                                                           string[] processAttachments,
                                                           uint processAttachmentsSize);

            /// <summary>
            /// GetString supplies buf and its size and expects a zero-terminated result inside it.
            /// </summary>
            [DllImport(CrashReportingDll, EntryPoint = "get_ipc_pipe_name", CallingConvention = CallingConvention.Cdecl)]
            public static extern void GetIpcPipeName(byte[] buf, uint bufsize);

            [DllImport(CrashReportingDll, EntryPoint = "get_client_id", CallingConvention = CallingConvention.Cdecl)]
            public static extern void GetClientId(byte[] buf, uint bufsize);

            [DllImport(CrashReportingDll, EntryPoint = "get_annotations", CallingConvention = CallingConvention.Cdecl)]
            public static extern uint GetAnnotations(out nint keysArray, out nint valuesArray);

            [DllImport(CrashReportingDll, EntryPoint = "register_wer_module", CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.U1)]
            public static extern bool RegisterWerModule([MarshalAs(UnmanagedType.LPStr)] string dll_path);

            [DllImport(CrashReportingDll, EntryPoint = "send_simulated_crash_report", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SendSimulatedCrashReport();

            [DllImport(CrashReportingDll, EntryPoint = "attach_existing_crash_handler_with_version", CallingConvention = CallingConvention.Cdecl)]
            public static extern bool AttachExistingCrashHandlerWithVersion(
                [MarshalAs(UnmanagedType.LPStr)] string pipe_name,
                [MarshalAs(UnmanagedType.LPStr)] string product_name,
                [MarshalAs(UnmanagedType.LPStr)] string hpe_version);
        }
    }
}
