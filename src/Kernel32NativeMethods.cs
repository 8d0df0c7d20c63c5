using System;
using System.Runtime.InteropServices;

namespace Google.Hpe.Utils.SystemNative
{
    public class Kernel32NativeMethods
    {
        public static readonly Kernel32NativeMethods Instance = new Kernel32NativeMethods();

        /// <summary>
        /// Loads the library at path into the process and returns its handle, or zero on failure.
        /// </summary>
        public IntPtr LoadLibrary(string path) => NativeMethods.LoadLibrary(path);

        private static class NativeMethods
        {
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr LoadLibrary(string lpFileName);
        }
    }
}
