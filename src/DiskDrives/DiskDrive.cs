/*
 * One drive's WMI Caption, DeviceID, InterfaceType and TotalSectors values, TotalSectors zero when
 * absent.
 */
namespace USBFATXFormatter.DiskDrives
{
    public struct DiskDrive
    {
        public string deviceCaption;
        public string deviceID;
        public string deviceInterfaceType;
        public ulong totalSectors;
    }
}
