namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A light: on or off, and its level I, where 1 is full. setI sends the I that the caller set.
    /// </summary>
    public class SOLNOTECLightDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }
        public bool isDimmable { get; set; }
        public double I { get; set; }
        public SOLNOTECScale IScale { get; } = new SOLNOTECScale();

        public virtual void setOn() { }
        public virtual void setOff() { }
        public virtual void setI() { }
    }
}
