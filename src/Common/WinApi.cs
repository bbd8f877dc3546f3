/*
 * Declares the native CreateFile call so a file can be opened as a raw handle, for example with
 * FileFlagOverlapped for asynchronous I/O. It also turns the error code saved after a failed call
 * into readable text.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Brarovo.Front.Api.TorvoNia.Common
{
    public static class WinApi
    {
        public const uint FileFlagOverlapped = 0x40000000;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern SafeFileHandle CreateFile(
            string fileName, FileAccess desiredAccess, FileShare shareMode,
            IntPtr securityAttributes, FileMode creationDisposition, uint flags, IntPtr templateFile);

        public static string GetLastErrorMessage()
        {
            return new Win32Exception(Marshal.GetLastWin32Error()).Message;
        }
    }
}
