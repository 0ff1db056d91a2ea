/*
 * Exposes a native library, ishcontroller.dll, to managed code through P/Invoke declarations that
 * all use the cdecl calling convention. Most functions take a handle from OpenIsh as their first
 * argument. Memory-buffer functions take a handle from GetMemory. The static constructor puts a
 * bitness-specific subfolder beside this assembly at the front of the process PATH. Because the
 * class has an explicit static constructor, that runs before the first call to any member, so the
 * subfolder is on PATH before the native library and its dependencies are first looked up.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using System.Reflection;

namespace ISH
{
    /// <summary>
    /// Callback signature for read_psdt and read_partition: native code calls it with an item's ISH
    /// type. The marshalled delegate is only kept alive for the duration of the call unless the
    /// caller holds a reference.
    /// </summary>
    public delegate void DAddIshItemInfo(UInt16 ishType);
    public static class IshController
    {
        /// <summary>
        /// Name of the environment variable that the static constructor rewrites.
        /// </summary>
        private const string PathVariable = "PATH";
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void initByteToWrite(IntPtr ishMem, ulong size);
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetIshMemoryData(IntPtr ishMem);
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ReleaseIshMemory(IntPtr ishMem);
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void copyByteToBuff(IntPtr ishMem, ref byte byteToCopy, int offset);
        /// <summary>
        /// EntryPoint binds the managed name GetMemory to the native export CreateMemory. The
        /// IntPtr it returns is the memory handle that initByteToWrite, copyByteToBuff,
        /// GetIshMemoryData, WriteISH, GetCheckSum and ReleaseIshMemory take.
        /// </summary>
        [DllImport("ishcontroller.dll", EntryPoint = "CreateMemory", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetMemory();
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr OpenIsh();
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Close_Ish(IntPtr ish);
        /// <summary>
        /// Results come back through out parameters as a native pointer and a byte count. Managed
        /// code must copy from that pointer, for example with Marshal.Copy, to use the data.
        /// </summary>
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ReadISH(IntPtr ish, UInt16 ish_type, UInt16 ish_id, out IntPtr data, out UInt64 data_size);
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WriteISH(IntPtr ish, IntPtr ishMem, UInt16 ish_type, UInt16 ish_id, UInt64 data_size);
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool TerminateISH(IntPtr ish);
        /// <summary>
        /// EntryPoint binds this managed name to the export spelled exactly as given there.
        /// </summary>
        [DllImport("ishcontroller.dll", EntryPoint = "ReadVitualMemory", CallingConvention = CallingConvention.Cdecl)]
        public static extern void readVirtualFlashMemory(IntPtr ish, UInt32 start_address, UInt32 end_address, out IntPtr Output);
        [DllImport("ishcontroller.dll", EntryPoint = "EraseVirtualMemory", CallingConvention = CallingConvention.Cdecl)]
        public static extern void EraseVirtualFlashMemory(IntPtr ish, UInt32 start_address, UInt32 end_address);
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 initVirtualFlashMemory(IntPtr ish);
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void initDefaultISHHeaderPartition(IntPtr ish, UInt32 start_address);
        /// <summary>
        /// CharSet.Unicode marshals section_id as a UTF-16 string.
        /// </summary>
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void ReadAllIsh(IntPtr ish, string section_id);
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern bool get_psdt_location(IntPtr ish, string section_id_str, out UInt32 start_address, out UInt32 end_address);
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WriteAllISH();
        /// <summary>
        /// Reports start and end addresses for four regions through paired out parameters, and
        /// invokes AddItems for items found.
        /// </summary>
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void read_psdt(IntPtr ish, DAddIshItemInfo AddItems, out UInt64 CPLGStart, out UInt64 CPLGEnd, out UInt64 SECPStart, out UInt64 SECPEnd, out UInt64 TUNEStart, out UInt64 TUNEEnd, out UInt64 UCLAStart, out UInt64 UCLAEnd, UInt64 baseaddress);
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void read_psdt_header(IntPtr ish, out UInt64 PSDTVersionNumber, out UInt64 ActivePartitionFlag, out UInt64 FlashSize);
        /// <summary>
        /// AnsiBStr passes partName as a length-prefixed ANSI BSTR. With BestFitMapping off and
        /// ThrowOnUnmappableChar on, a character missing from the ANSI code page raises an
        /// exception instead of being silently replaced.
        /// </summary>
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern void read_partition(IntPtr ish, DAddIshItemInfo AddItems, out UInt64 partStart, out UInt64 partEnd, [MarshalAs(UnmanagedType.AnsiBStr)] string partName, UInt64 baseaddress);
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern bool is_in_section(IntPtr ish, UInt32 ISH_Type, string section_id);
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern Int64 WriteIshToSrec(IntPtr ish, [MarshalAs(UnmanagedType.AnsiBStr)] string File, [MarshalAs(UnmanagedType.AnsiBStr)] string targetSection);
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern bool GetCheckSum(IntPtr ishMem, out UInt32 result, UInt64 length);
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern void PutPSDTInMemory(IntPtr ish, [MarshalAs(UnmanagedType.AnsiBStr)] string fileName, UInt32 base_address);
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern void PutCodeplugInMemory(IntPtr ish, [MarshalAs(UnmanagedType.AnsiBStr)] string fileName, [MarshalAs(UnmanagedType.AnsiBStr)] string section_id, int srcIshVersion);
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetBlockISHVersion(IntPtr ish, UInt64 blockAddress, UInt64 baseaddress, int ishVersion);
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void EraseCodeplugVirtualMemory(IntPtr ish);
        [DllImport("ishcontroller.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BuildDefaultISHHeaders(IntPtr ish);

        /// <summary>
        /// Runs once per AppDomain, before any other member of this class is used.
        /// </summary>
        static IshController()
        {
            // Set the paths to all platform specific dependencies.
            AddEnvironmentPaths(GetPlatformSpecificDependencyPath());
        }

        private static string GetPlatformSpecificDependencyPath()
        {
            // A process can only load native DLLs of its own bitness, so a 64-bit process picks
            // "64" and a 32-bit one picks "32".
            string subdir = (Environment.Is64BitProcess ? "64" : "32");
            // Yields the assembly's folder plus "64Bit\" or "32Bit\", with a trailing backslash.
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), $"{subdir}Bit\\");
        }

        /// <summary>
        /// The current PATH is kept as one whole string, not split into entries. Distinct therefore
        /// only drops a new path equal to the entire PATH, and a folder already inside PATH is
        /// added again. With paths ["X\64Bit\"] and PATH "A;B", the result is "X\64Bit\;A;B", so
        /// the new folder is searched first. If PATH is unset, the result is "X\64Bit\;". The
        /// change affects only the current process.
        /// </summary>
        private static void AddEnvironmentPaths(params string[] paths)
        {
            // Get the current PATH environment variable parts as an array.
            string[] currentEnvironmentPath = new string[] { Environment.GetEnvironmentVariable(PathVariable) ?? string.Empty };

            // Add the new paths to the current PATH EV.
            string newPath = string.Join(Path.PathSeparator.ToString(), paths.Concat(currentEnvironmentPath).Distinct());

            // Set the PATH.
            Environment.SetEnvironmentVariable(PathVariable, newPath);
        }

        /// <summary>
        /// This two-argument overload returns false without calling native code. The three-argument
        /// extern is_in_section is the one that queries the library.
        /// </summary>
        public static bool is_in_section(IntPtr ish, UInt32 ISH_Type)
        {
            return false;
        }
    }
}
