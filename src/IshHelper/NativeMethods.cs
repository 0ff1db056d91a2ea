using System;
using System.Runtime.InteropServices;

namespace ISH
{
    /// <summary>
    /// SetLastError lets a caller read the Win32 error code through Marshal.GetLastWin32Error when
    /// LoadLibrary returns IntPtr.Zero.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Loads the specified module into the address space of the calling process. The specified module may cause other modules to be loaded.
        /// https://learn.microsoft.com/en-us/windows/win32/api/libloaderapi/nf-libloaderapi-loadlibraryw
        /// </summary>
        /// <param name="fileName">the file name of the module. For more information, see the Remarks section of this topic.</param>
        /// <returns>If the function succeeds, the return value is a handle to the module.</returns>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        internal static extern IntPtr LoadLibrary(String fileName);
    }
}
