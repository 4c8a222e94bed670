using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;


namespace Dormelia.WinUSB
{
    /// <summary>
    /// FileIO provides a Win32 file handle API for managed code
    /// platforms like C#.
    /// </summary>
    /// 
    internal sealed class FileIO
    {
        //---------------------------------------------------------------------
        // API declarations.
        //---------------------------------------------------------------------

        // From FileAPI.h.
        internal const int FILE_ATTRIBUTE_NORMAL = 0x80;
        /// <summary>
        /// Opening the handle with this flag is required for overlapped I/O on the device.
        /// </summary>
        internal const int FILE_FLAG_OVERLAPPED = 0x40000000;
        internal const int FILE_SHARE_READ = 0x1;
        internal const int FILE_SHARE_WRITE = 0x2;
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        /// <summary>
        /// Compare the handle with IsInvalid rather than with this value, because CreateFile
        /// returns a SafeFileHandle.
        /// </summary>
        internal const int INVALID_HANDLE_VALUE = -1;
        /// <summary>
        /// Device paths must already exist, and CreateFile never creates one.
        /// </summary>
        internal const int OPEN_EXISTING = 3;

        internal struct SECURITY_ATTRIBUTES
        {
            internal int nLength;
            internal int lpSecurityDescriptor;
            internal int bInheritHandle;
        }

        // Used to get a handle to a WinUSB-compatible device.  This returns a SafeFileHandle.
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern SafeFileHandle CreateFile
           (
            string lpFileName,                          // The device path.
            UInt32 dwDesiredAccess,                     // Ask for r/w access
            int dwShareMode,                            // Sharing mode. WinUsb requires the FILE_SHARE_WRITE flag, which lets other processes also open the device for writing.
            IntPtr lpSecurityAttributes,                // Default security
            int dwCreationDisposition,                  // Open existing device only
            int dwFlagsAndAttributes,                   // No special attributes needed
            int hTemplateFile                           // No template file.
            );
    }
}
