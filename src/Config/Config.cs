/*
 * Reads the optional Config.xml beside the program: USB devices with their compatibility and
 * notes, a hex custom header and a buffer size. Every method that reads a node loads the file
 * again, so a missing or malformed file makes it throw. GetCustomBufferSize and GetCustomHeader
 * need their node, which the matching Exists method checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;

namespace USBFATXFormatter.Config
{
    public static class Config
    {
        public enum IsCompatible
        {
            Yes,
            No,
            Unknown
        }

        //Config.xml lies beside the program
        private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config.xml");

        private static XmlDocument LoadConfig()
        {
            XmlDocument configDocument = new XmlDocument();
            configDocument.Load(ConfigPath);
            return configDocument;
        }

        private static XmlNode GetNode(string name)
        {
            return LoadConfig().SelectSingleNode("/Config/" + name);
        }

        public static bool ConfigExists()
        {
            return File.Exists(ConfigPath);
        }

        public static bool CustomHeaderExists()
        {
            return GetNode("CustomHeader") != null;
        }

        public static bool CustomBufferSizeExists()
        {
            return GetNode("BufferSize") != null;
        }

        public static int GetCustomBufferSize()
        {
            // Trim allows whitespace around the number; text that is not an int makes int.Parse
            // throw.
            return int.Parse(GetNode("BufferSize").InnerText.Trim());
        }

        public static byte[] GetCustomHeader()
        {
            //Hex bytes, whitespace ignored
            string hex = new string(GetNode("CustomHeader").InnerText.Where(c => !char.IsWhiteSpace(c)).ToArray());
            // Integer division drops a trailing odd digit, so "0A1B2" gives two bytes, 0x0A and
            // 0x1B; a pair that is not hex makes Convert.ToByte throw.
            byte[] header = new byte[hex.Length/2];
            for (int i = 0; i < header.Length; i++)
            {
                header[i] = Convert.ToByte(hex.Substring(i*2, 2), 16);
            }
            return header;
        }

        public static UsbItem[] GetCompatibilityList()
        {
            // Each Compatible attribute must name an IsCompatible member exactly, case included,
            // or Enum.Parse throws; a file with no UsbDevice entries gives an empty array.
            return LoadConfig().SelectNodes("/Config/UsbDevices/UsbDevice").Cast<XmlElement>().Select(device => new UsbItem
            {
                Name = device.GetAttribute("Name"),
                Compatible = (IsCompatible) Enum.Parse(typeof(IsCompatible), device.GetAttribute("Compatible")),
                Notes = device.GetAttribute("Notes")
            }).ToArray();
        }

        public static IsCompatible IsDeviceCompatible(string caption, UsbItem[] items)
        {
            // An unlisted caption counts as Unknown, the same as a listed Unknown entry.
            UsbItem? item = GetUsbDeviceByName(caption, items);
            return item.HasValue ? item.Value.Compatible : IsCompatible.Unknown;
        }

        public static UsbItem? GetUsbDeviceByName(string caption, UsbItem[] items)
        {
            // Names are compared exactly and case-sensitively; with duplicates the first entry
            // wins, and no match gives null.
            foreach (UsbItem item in items)
            {
                if (item.Name == caption)
                {
                    return item;
                }
            }
            return null;
        }
    }
}
