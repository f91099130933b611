/*
 * Kinds of Wemo unit; unknown, the first, is the default value.
 */
namespace SOLNOTEC.Device.Wemo
{
    public enum WemoKind
    {
        unknown,
        plug,
        insight,
        outdoorPlug,
        lightSwitch,
        dimmer,
        dimmerV2
    }
}
