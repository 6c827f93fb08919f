// Stand-in for kernel32's CreateFile and DeviceIoControl (IOCTL_DISK_GET_LENGTH_INFO), compiled in place of
// src/IO.cs off Windows: a drive is a disk image file, its deviceID the file's path (see stubs/DiskDrives.cs).
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace USBFATXFormatter
{
    public static class IO
    {
        public static SafeFileHandle CreateFile(string lpFileName, FileAccess dwDesiredAccess, FileShare dwShareMode,
            int lpSecurityAttributes, FileMode dwCreationDisposition, FileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile)
        {
            FileStream fileStream = new FileStream(lpFileName, dwCreationDisposition, dwDesiredAccess, dwShareMode);
            //The caller goes on using the handle: the stream's finalizer must not close it
            GC.SuppressFinalize(fileStream);
            //Mono's stream keeps the file open when its own SafeFileHandle is closed: hand on one that closes it, as kernel32's does
            return new SafeFileHandle(fileStream.SafeFileHandle.DangerousGetHandle(), true);
        }

        public static long DriveTotalBytes(string deviceID)
        {
            return new FileInfo(deviceID).Length;
        }
    }
}
