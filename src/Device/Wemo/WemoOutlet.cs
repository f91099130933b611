/*
 * Shows a Wemo plug or switch as a relay device. The constructor fills identity fields from
 * setup.xml data and creates the WemoLink that carries its network traffic. Commands update isOn
 * and state at once, then queue the request through the link; reads and replies return through
 * apply, which the link calls under its state lock.
 */
using SOLNOTEC.BaseClass;
using System.Collections.Generic;

namespace SOLNOTEC.Device.Wemo
{
    public class WemoOutlet : SOLNOTECRelayDevice, IWemoDevice
    {
        public SOLNOTECWemo Owner { get; private set; }
        public WemoKind Kind { get; private set; }
        public WemoLink Link { get; private set; }

        internal WemoOutlet(SOLNOTECWemo pOwner, WemoKind pKind, WemoSetup pSetup, string pHost, int pPort)
        {
            Owner = pOwner;
            Kind = pKind;
            ID = pSetup.UDN;
            // Falls back to "Wemo Outlet" plus the kind's display name when setup.xml gave no
            // friendly name.
            Name = pSetup.FriendlyName != string.Empty ? pSetup.FriendlyName : "Wemo Outlet " + WemoNames.kind(pKind);
            Manufacturer = "Belkin";
            Model = WemoNames.kind(pKind);
            SerialNumber = pSetup.SerialNumber;
            MAC = WemoNames.mac(pSetup.MacAddress);
            FirmwareVersion = pSetup.FirmwareVersion;
            Link = new WemoLink(pOwner, this, pSetup, pHost, pPort);
            isInitialized = true;
        }

        public override string ToString()
        {
            return (isAvailable ? string.Empty : "(Not Available) ") + (isOn ? "On" : "Off");
        }

        /// <summary>
        /// Ignores replies without BinaryState or with text state cannot parse; any nonzero state,
        /// e.g. 8, counts as on.
        /// </summary>
        public void apply(Dictionary<string, string> values)
        {
            { var write = onConsole; if (write != null) write("Wemo Outlet Apply " + ID); }
            string text;
            if (!values.TryGetValue("BinaryState", out text)) return;
            var pState = WemoLink.state(text);
            if (pState >= 0) place(pState != 0);
        }

        private void place(bool active)
        {
            { var write = onConsole; if (write != null) write("Wemo Outlet Place " + ID + " " + active); }
            isOn = active;
            // On is reported as Closed and off as Open.
            state = active ? SOLNOTECMoveState.Closed : SOLNOTECMoveState.Open;
        }

        public override void pollingUpdate()
        {
            { var write = onConsole; if (write != null) write("Wemo Outlet Poll " + ID); }
            Link.read();
        }

        /// <summary>
        /// The state is shown before the device answers; a reply, when one is applied, sets it
        /// again from the device's BinaryState.
        /// </summary>
        public override void setClose()
        {
            { var write = onConsole; if (write != null) write("Wemo Outlet Close " + ID); }
            place(true);
            Link.setState(1, 0);
        }

        public override void setOpen()
        {
            { var write = onConsole; if (write != null) write("Wemo Outlet Open " + ID); }
            place(false);
            Link.setState(0, 0);
        }

        public void setToggle()
        {
            { var write = onConsole; if (write != null) write("Wemo Outlet Toggle " + ID); }
            if (isOn) setOpen(); else setClose();
        }
    }
}
