/*
 * The two positions a relay device's state can take.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECMoveState
    {
        Open,
        Closed
    }
}
