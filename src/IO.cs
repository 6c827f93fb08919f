/*
 * Gets a drive's size in bytes from Windows. DriveTotalBytes opens the device path with kernel32's
 * CreateFile and sends the disk length query through DeviceIoControl. The handle is closed when
 * the using block ends.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace USBFATXFormatter
{
    public static class IO
    {
        private const uint IOCTL_DISK_GET_LENGTH_INFO = 0x0007405C;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateFile(string lpFileName,
            [MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess,
            [MarshalAs(UnmanagedType.U4)] FileShare dwShareMode, int lpSecurityAttributes,
            [MarshalAs(UnmanagedType.U4)] FileMode dwCreationDisposition,
            [MarshalAs(UnmanagedType.U4)] FileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer,
            uint nInBufferSize, out long lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

        public static long DriveTotalBytes(string deviceID)
        {
            // The FileAccess, FileShare and FileMode values reach kernel32 as raw 32-bit numbers;
            // sharing read and write lets the drive open even while other handles hold it.
            using (SafeFileHandle driveHandle = CreateFile(deviceID, FileAccess.Read, FileShare.ReadWrite, 0, FileMode.Open,
                FileAttributes.Normal, IntPtr.Zero))
            {
                long length;
                uint bytesReturned;
                // This control code fills in one 64-bit length, so the output buffer is
                // sizeof(long) bytes.
                if (!DeviceIoControl(driveHandle, IOCTL_DISK_GET_LENGTH_INFO, IntPtr.Zero, 0, out length, sizeof(long),
                    out bytesReturned, IntPtr.Zero))
                {
                    // SetLastError = true on the import is what lets GetLastWin32Error report why
                    // the call failed.
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return length;
            }
        }
    }
}
