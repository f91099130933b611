/*
 * Holds what every device shares. Its string fields start empty rather than null and its two flags
 * start false. pollingUpdate does nothing unless a subclass overrides it. A driver can set the
 * console and exception callbacks separately for each device.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Base of every device: its identity, where it is, and whether it answers.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string MAC { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public bool isAvailable { get; set; }
        public bool isInitialized { get; set; }

        public virtual void pollingUpdate() { }
    }
}
