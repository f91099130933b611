namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A relay: closed is on, open is off.
    /// </summary>
    public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }
        public SOLNOTECMoveState state { get; set; } = SOLNOTECMoveState.Open;

        public virtual void setClose() { }
        public virtual void setOpen() { }
    }
}
