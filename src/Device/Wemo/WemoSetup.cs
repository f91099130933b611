/*
 * Holds the fields read from a device's setup.xml. Strings start empty, and the two URLs start at
 * basicevent defaults, which readSetup keeps when setup.xml names none.
 */
namespace SOLNOTEC.Device.Wemo
{
    public class WemoSetup
    {
        public string UDN { get; set; } = string.Empty;
        public string FriendlyName { get; set; } = string.Empty;
        public string ModelName { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string MacAddress { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public string ControlUrl { get; set; } = "/upnp/control/basicevent1";
        public string EventUrl { get; set; } = "/upnp/event/basicevent1";
    }
}
