namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A linear scale between a level (0 to 1 is the device's range) and the device's own value.
    /// Values outside the range are not clamped.
    /// </summary>
    public class SOLNOTECScale
    {
        public double deviceMin { get; set; } = 0;
        public double deviceMax { get; set; } = 1;

        public double fromDevice(double value) { return (value - deviceMin) / (deviceMax - deviceMin); }
        public double toDevice(double level) { return deviceMin + level * (deviceMax - deviceMin); }
    }
}
