namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The owner of an SDK device, handed in by the program that uses the SDK.
    /// </summary>
    public interface ICPLLCOwner
    {
    }
}
