using System;
using System.Collections.Generic;
using System.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Device.Wemo
{
    public class WemoLight : SOLNOTECLightDevice, IWemoDevice
    {
        private SOLNOTECWemo       apOwner;
        private WemoKind        apKind;
        private WemoLink        apLink;
        /// <summary>
        /// Last known non-zero level on the 0–1 side of IScale. It is kept while the light is off
        /// so that setOn restores it; it starts at full.
        /// </summary>
        private double          apLevel = 1;

		internal WemoLight(SOLNOTECWemo owner, WemoKind kind, WemoSetup setup, string host, int port)
        {
            Owner = owner;
            Kind = kind;

            ID           = setup.UDN;
            Name         = setup.FriendlyName != string.Empty ? setup.FriendlyName : $"Wemo {WemoNames.kind (kind)}";
            Manufacturer = "Belkin";
            Model        = WemoNames.kind (kind);
            SerialNumber = setup.SerialNumber;
            MAC          = WemoNames.mac (setup.MacAddress);
            FirmwareVersion = setup.FirmwareVersion;

            IScale.deviceMin = 0;
            IScale.deviceMax = 100;
            isDimmable   = kind == WemoKind.dimmer || kind == WemoKind.dimmerV2;

            Link         = new WemoLink (owner, this, setup, host, port);

            isInitialized = true;
        }
        public SOLNOTECWemo        Owner   { get { return apOwner; } private set { apOwner = value; } }
        public WemoKind         Kind    { get { return apKind; } private set { apKind = value; } }
        public WemoLink         Link    { get { return apLink; } private set { apLink = value; } }

		public override string ToString() { return $"Wemo Light {(isAvailable ? string.Empty : "(unavailable) ")}{(isOn ? "on" : "off")} (Level:{apLevel})"; }

        public void apply(Dictionary<string, string> values)
        {
            onConsole?.Invoke($"WemoLight.Apply: {ID}");

            // Only 1–100 is accepted. A brightness of 0 or one that fails to parse leaves apLevel
            // alone, so turning off does not erase the remembered level.
            if (isDimmable && values.TryGetValue("brightness", out var lsValue) && int.TryParse (lsValue, out var liBrightness) && liBrightness > 0 && liBrightness <= 100)
                apLevel = IScale.fromDevice (liBrightness);

            if (values.TryGetValue("binarystate", out lsValue))
            {
                // A negative result means the state could not be read, and isOn is left as it was.
                var liState = WemoLink.state (lsValue);
                if (liState >= 0)
                    isOn = liState != 0;
            }

            I = isOn ? apLevel : 0;
        }
        public override void pollingUpdate()
        {
            onConsole?.Invoke("WemoLight.PollingUpdate: " + ID);

            Link.read();
        }
        public override void setOn()
        {
            onConsole?.Invoke("WemoLight.SetOn: " + ID);

            isOn = true;
            // A light that is not dimmable always goes to full output.
            I    = isDimmable ? apLevel : 1;
            Link.set(1, 0);
        }
        public override void setOff()
        {
            onConsole?.Invoke("WemoLight.SetOff: " + ID);

            isOn = false;
            I    = 0;
            Link.set(0, 0);
        }
        public void setToggle()
        {
            onConsole?.Invoke("WemoLight.SetToggle: " + ID);

            if (isOn)
                setOff ();
            else
                setOn ();
        }
        public override void setI()
        {
            onConsole?.Invoke($"WemoLight.SetI: {ID}-{I}");

            var liLevel = (int)IScale.toDevice (I);

            if (liLevel <= 0)
            {
                setOff ();
                return;
            }

            if (!isDimmable)
            {
                setOn ();
                return;
            }

            // Only the upper bound is needed, because levels of 0 and below returned above.
            liLevel = System.Math.Min (100, liLevel);

            apLevel = IScale.fromDevice (liLevel);
            I       = apLevel;
            isOn    = true;
            Link.set(1, liLevel);
        }
    }
}
