namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device shown as a list of buttons; coverType names the look of its list.
    /// </summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public string coverType { get; set; } = string.Empty;
    }
}
