/*
 * Builds the 4096-byte FATX header once and hands out copies with the cluster-size byte at offset
 * 8 set for the chosen size.
 */
using System;

namespace USBFATXFormatter
{
    public static class FATX
    {
        public enum ClusterSize
        {
            Cluster16KB,
            Cluster32KB,
            ClusterOther
        }

        //The Xbox 1 FATX superblock: "FATX", volume ID, cluster size (32KB), one FAT, then unused to 4096 bytes
        public static byte[] header = CreateHeader();

        private static byte[] CreateHeader()
        {
            byte[] newHeader = new byte[4096];
            Array.Copy(new byte[] {0x46, 0x41, 0x54, 0x58, 0x78, 0x56, 0x34, 0x12, 0x80, 0x00, 0x00, 0x00, 0x01, 0x00},
                newHeader, 14);
            return newHeader;
        }

        public static byte[] setByteArray(ClusterSize clusterSize)
        {
            // Cloning leaves the shared header unchanged between calls; Cluster16KB writes 0x40
            // and Cluster32KB 0x80, while ClusterOther keeps the byte the header already holds.
            byte[] newHeader = (byte[]) header.Clone();
            if (clusterSize == ClusterSize.Cluster16KB)
            {
                newHeader[8] = 0x40;
            }
            else if (clusterSize == ClusterSize.Cluster32KB)
            {
                newHeader[8] = 0x80;
            }
            return newHeader;
        }
    }
}
