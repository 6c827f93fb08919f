/*
 * One UsbDevice entry from Config.xml: name, compatibility and notes.
 */
namespace USBFATXFormatter.Config
{
    public struct UsbItem
    {
        public string Name;
        public Config.IsCompatible Compatible;
        public string Notes;
    }
}
