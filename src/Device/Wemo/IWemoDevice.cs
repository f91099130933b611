using System.Collections.Generic;

namespace SOLNOTEC.Device.Wemo
{
    /// <summary>
    /// What the driver and a link need of every Wemo device.
    /// </summary>
    public interface IWemoDevice
    {
        string ID { get; }
        WemoLink Link { get; }
        void apply(Dictionary<string, string> values);
    }
}
