/*
 * Maps a WemoKind to a display name, with both dimmer kinds sharing one name, and formats MAC
 * address text.
 */
using System;
using System.Linq;

namespace SOLNOTEC.Device.Wemo
{
    public static class WemoNames
    {
        public static string kind(WemoKind kind)
        {
            switch (kind)
            {
                case WemoKind.plug: return "Plug";
                case WemoKind.insight: return "Insight";
                case WemoKind.outdoorPlug: return "Outdoor Plug";
                case WemoKind.lightSwitch: return "Light Switch";
                case WemoKind.dimmer:
                case WemoKind.dimmerV2: return "Light Dimmer";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Keeps hex digits only and upper-cases them; exactly twelve are grouped in dotted pairs,
        /// e.g. "0a:1b:2c:3d:4e:5f" gives "0A.1B.2C.3D.4E.5F", and other lengths come back
        /// ungrouped.
        /// </summary>
        public static string mac(string value)
        {
            var text = new string((value ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
            if (text.Length != 12) return text;
            return string.Join(".", Enumerable.Range(0, 6).Select(pair => new string(text.Skip(pair * 2).Take(2).ToArray())));
        }
    }
}
