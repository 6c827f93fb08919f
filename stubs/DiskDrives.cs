// Stand-in for WMI's Win32_DiskDrive (System.Management), compiled in place of src/DiskDrives/DiskDrives.cs off
// Windows: each file in the folder USBFATX_DRIVES (else "drives" in the current directory) is one drive, in name order.
// "Generic Flash Disk USB Device.usb" is a USB drive of that caption; its size is the file's length.
using System;
using System.IO;
using System.Linq;

namespace USBFATXFormatter.DiskDrives
{
    public static class DiskDrives
    {
        public static DiskDrive[] GetDiskDrives()
        {
            string folder = Environment.GetEnvironmentVariable("USBFATX_DRIVES") ?? "drives";
            return Directory.GetFiles(Path.GetFullPath(folder)).OrderBy(file => file, StringComparer.Ordinal).Select(file => new DiskDrive
            {
                deviceCaption = Path.GetFileNameWithoutExtension(file),
                deviceID = file,
                deviceInterfaceType = Path.GetExtension(file).TrimStart('.').ToUpperInvariant(),
                totalSectors = (ulong) new FileInfo(file).Length/512
            }).ToArray();
        }
    }
}
