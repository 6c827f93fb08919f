/*
 * Lists every disk drive that WMI's Win32_DiskDrive class reports, USB or not, and copies each
 * drive's caption, device ID, interface type and sector count into a DiskDrive value.
 */
using System.Linq;
using System.Management;

namespace USBFATXFormatter.DiskDrives
{
    public static class DiskDrives
    {
        public static DiskDrive[] GetDiskDrives()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
            {
                // ToArray runs the lazy Select while the searcher is still open inside the using
                // block.
                return searcher.Get().Cast<ManagementObject>().Select(drive => new DiskDrive
                {
                    deviceCaption = (string) drive["Caption"],
                    deviceID = (string) drive["DeviceID"],
                    deviceInterfaceType = (string) drive["InterfaceType"],
                    //A card reader with no card has no TotalSectors
                    totalSectors = drive["TotalSectors"] == null ? 0UL : (ulong) drive["TotalSectors"]
                }).ToArray();
            }
        }
    }
}
