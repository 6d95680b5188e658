using System;
using System.Runtime.InteropServices;

namespace Brivonix.Utils
{
    /// <summary>
    /// The kernel32 functions that FileSystem calls. Where Windows is missing, the stand-in in
    /// stubs/kernel32 provides them as libkernel32.
    /// </summary>
    internal static class Win32API
    {
        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetDiskFreeSpace(string rootPathName, out uint sectorsPerCluster, out uint bytesPerSector, out uint numberOfFreeClusters, out uint totalNumberOfClusters);

        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "GetCompressedFileSize")]
        internal static extern uint GetCompressedFileSizeAPI(string fileName, out uint fileSizeHigh);

        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetFileSizeEx(IntPtr file, out long fileSize);
    }
}
