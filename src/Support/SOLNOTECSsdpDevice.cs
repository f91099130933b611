namespace SOLNOTEC.Support
{
    /// <summary>
    /// One reply to an SSDP search.
    /// </summary>
    public class SOLNOTECSsdpDevice
    {
        public string Location { get; set; } = string.Empty;
        public bool isWemo { get; set; }
    }
}
