/*
 * Runs each job of SOLNOTECWemo end to end against WemoUnit instances on loopback addresses. The
 * jobs are Link with discovery and subscription, outlet and light control, event delivery,
 * subscription renewal and moves, refresh and polling, naming, console logging and disposal. Each
 * test checks two sides: the request lines a unit logged in Received, and what the driver reported
 * through the Wemo helper's queues and counter. Where a test needs the driver's listener to fail,
 * it first starts a TcpListener on that callback port.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Device.Wemo;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// Each job of the driver, end to end against stand-in units, each test on its own addresses
    /// and event ports.
    /// </summary>
    public class WemoJobTests
    {
        /// <summary>
        /// Gives the line a unit logs when the driver subscribes with a callback on the given port,
        /// using the device's Link.Key as the last path part.
        /// </summary>
        private static string Callback(int port, IWemoDevice device)
        {
            return $"SUBSCRIBE http://127.0.0.1:{port}/wemo/{device.Link.Key}";
        }

        /// <summary>
        /// Gives the line a unit logs after sending an event to the driver's callback for that
        /// device. Tests wait for it before they act, so a late first event cannot overwrite what
        /// they set.
        /// </summary>
        private static string Event(int port, IWemoDevice device)
        {
            return $"NOTIFY http://127.0.0.1:{port}/wemo/{device.Link.Key}";
        }

        [Fact]
        public void LinkFindsAnnouncedAndProbedUnitsAndSubscribesEach()
        {
            using (var wemo = new Wemo("127.0.0.11"))
            {
                var plug = wemo.Unit("127.0.0.11", 49153, "Socket", "111", "Porch");
                // With ssdp false this unit ignores searches, so it is found only because its
                // address is in the list passed to Link.
                var dimmer = wemo.Unit("127.0.0.12", 49154, "Dimmer", "112", "Hall", ssdp: false);
                // The press comes before Link, so the light has to read as on from its first read.
                dimmer.Press();

                // Link still returns true. The entry that is no address raises onInvalidIP once
                // and is otherwise skipped.
                Assert.True(wemo.Driver.Link(18911, new[] { "127.0.0.12", "not-an-address" }));

                // The unit found by search is added before the unit probed by address.
                Assert.Equal(new[] { "Porch", "Hall" }, wemo.Added.Select(device => device.Name));
                Assert.Equal(1, wemo.InvalidIPs);
                Assert.Empty(wemo.Errors);
                var porch = wemo.Device<WemoOutlet>("Porch");
                var hall = wemo.Device<WemoLight>("Hall");
                Assert.True(hall.isOn && hall.isAvailable && porch.isAvailable);
                Assert.Contains(Callback(18911, porch), plug.Received);
                Assert.Contains(Callback(18911, hall), dimmer.Received);
            }
        }

        [Fact]
        public void LinkReportsInvalidAddressesAndNoUnits()
        {
            using (var wemo = new Wemo("127.0.0.13"))
            {
                // Three entries give two invalid reports. Link still returns true although no unit
                // answers, and it reports the lack of units as an error.
                Assert.True(wemo.Driver.Link(18912, new[] { "300.1.2.3", " ", "not-an-address" }));

                Assert.Equal(2, wemo.InvalidIPs);
                Assert.Contains(wemo.Errors, text => text.StartsWith("No devices responded"));
                Assert.Empty(wemo.Driver.Devices);
            }
        }

        [Fact]
        public void LinkOnAPortInUseFailsButStillSearches()
        {
            using (var blocker = new TcpListener(IPAddress.Any, 18913))
            using (var wemo = new Wemo("127.0.0.14"))
            {
                // Holding the callback port first makes the driver's own listener fail to bind
                // there.
                blocker.Start();
                var unit = wemo.Unit("127.0.0.14", 49153, "Socket", "114", "Lamp");

                // Link returns false when it cannot listen. Discovery still runs and adds the
                // unit, but the unit gets no SUBSCRIBE because there is no callback.
                Assert.False(wemo.Driver.Link(18913));

                Assert.Contains(wemo.Errors, text => text.StartsWith("Unable to listen on port 18913"));
                Assert.False(wemo.Driver.isListening);
                Assert.Equal("Lamp", Assert.Single(wemo.Added).Name);
                Assert.DoesNotContain(unit.Received, text => text.StartsWith("SUBSCRIBE"));

                // A port that a driver of this process listens on already.
                using (var other = new Wemo("127.0.0.14"))
                {
                    Assert.True(other.Driver.Link(18925));
                    // A second driver of the same process asking for a port already served is
                    // refused with its own message instead of a bind error.
                    Assert.False(wemo.Driver.Link(18925));
                    Assert.Contains(wemo.Errors, text => text.StartsWith("Port 18925 is already served by another listener in this process"));
                }
            }
        }

        [Fact]
        public void OutletControlReachesTheUnit()
        {
            using (var wemo = new Wemo("127.0.0.15"))
            {
                var unit = wemo.Unit("127.0.0.15", 49153, "OutdoorPlug", "115", "Yard");
                wemo.Driver.Link(18914);
                var yard = wemo.Device<WemoOutlet>("Yard");

                // setClose switches the unit on (BinaryState 1) and the device state becomes
                // Closed. setOpen switches it off and gives Open.
                yard.setClose();
                Assert.True(Wemo.Until(() => unit.BinaryState == 1 && yard.state == SOLNOTECMoveState.Closed));
                yard.setOpen();
                Assert.True(Wemo.Until(() => unit.BinaryState == 0 && yard.state == SOLNOTECMoveState.Open));
                // The unit is off at this point, so the toggle sends BinaryState 1.
                yard.setToggle();
                Assert.True(Wemo.Until(() => unit.BinaryState == 1));

                // Exactly three Set requests arrive, in order, so each command is sent once.
                Assert.Equal(new[] { "SetBinaryState BinaryState=1", "SetBinaryState BinaryState=0", "SetBinaryState BinaryState=1" },
                             unit.Received.Where(text => text.StartsWith("Set")));
            }
        }

        [Fact]
        public void LightControlSendsStateAndBrightness()
        {
            using (var wemo = new Wemo("127.0.0.16"))
            {
                var dimmer = wemo.Unit("127.0.0.16", 49153, "Dimmer_V2", "116", "Den");
                // SSDP searches go only to the first unit's address, so this unit is found through
                // the address list passed to Link.
                var button = wemo.Unit("127.0.0.17", 49153, "Lightswitch", "117", "Stairs");
                wemo.Driver.Link(18915, new[] { "127.0.0.17" });
                var den = wemo.Device<WemoLight>("Den");
                var stairs = wemo.Device<WemoLight>("Stairs");
                // The first event of each unit is let in first, so that it cannot reset I between
                // setting it and setI.
                Assert.True(Wemo.Until(() => dimmer.Received.Contains(Event(18915, den)) && button.Received.Contains(Event(18915, stairs))));

                den.I = 0.4;
                den.setI();
                Assert.True(Wemo.Until(() => dimmer.Received.Contains("SetBinaryState BinaryState=1 brightness=40")));
                den.I = 0;
                den.setI();
                Assert.True(Wemo.Until(() => dimmer.BinaryState == 0 && !den.isOn));
                den.setOn();
                Assert.True(Wemo.Until(() => dimmer.BinaryState == 1 && dimmer.Brightness == 40 && Math.Abs(den.I - 0.4) < 1e-9));
                // 1.5 ends as brightness 100 at the unit, so values above 1 are held at the top.
                den.I = 1.5;
                den.setI();
                Assert.True(Wemo.Until(() => dimmer.Brightness == 100));

                stairs.I = 0.3;
                stairs.setI();
                Assert.True(Wemo.Until(() => button.BinaryState == 1));
                stairs.setToggle();
                Assert.True(Wemo.Until(() => button.BinaryState == 0));
                Assert.Equal(new[] { "SetBinaryState BinaryState=1", "SetBinaryState BinaryState=0" },
                             button.Received.Where(text => text.StartsWith("Set")));
            }
        }

        [Fact]
        public void EventsUpdateTheirDeviceOnly()
        {
            using (var wemo = new Wemo("127.0.0.18"))
            using (var http = new HttpClient())
            {
                var unit = wemo.Unit("127.0.0.18", 49153, "Insight", "118", "Heater");
                wemo.Driver.Link(18916);
                var heater = wemo.Device<WemoOutlet>("Heater");

                unit.Press();
                Assert.True(Wemo.Until(() => heater.isOn));
                Assert.True(Wemo.Until(() => wemo.Updates.Contains("Heater: On")));

                // Posts a NOTIFY with the given property set straight to the driver's callback
                // path, without the unit.
                Action<string, string> notify = (path, properties) => http.Send(new HttpRequestMessage(new HttpMethod("NOTIFY"), "http://127.0.0.1:18916/wemo/" + path)
                {
                    Content = new StringContent("<e:propertyset xmlns:e=\"urn:schemas-upnp-org:event-1-0\">" + properties + "</e:propertyset>", Encoding.UTF8, "text/xml")
                }).Dispose();
                // The count is taken after the press has been reported, so only updates caused by
                // the posts below are measured.
                var updates = wemo.Updates.Count;

                // A path that names no device, and an empty property set for a real one, must both
                // leave the heater on.
                notify("nobody", "<e:property><BinaryState>0</BinaryState></e:property>");
                notify(heater.Link.Key, string.Empty);
                Assert.True(heater.isOn);
                // Extra path and query after the key still reach the device. This one event turns
                // the heater off and adds exactly one update.
                notify(heater.Link.Key + "/event?seq=2", "<e:property><BinaryState>0</BinaryState></e:property>");

                Assert.False(heater.isOn);
                Assert.Equal(updates + 1, wemo.Updates.Count);
            }
        }

        [Fact]
        public void SubscriptionsAreRenewedMovedAndDropped()
        {
            using (var blocker = new TcpListener(IPAddress.Any, 18919))
            using (var wemo = new Wemo("127.0.0.19"))
            {
                // The port is held now so that the third Link below fails.
                blocker.Start();
                var unit = wemo.Unit("127.0.0.19", 49153, "Socket", "119", "Fan");
                wemo.Driver.Link(18917);
                var fan = wemo.Device<WemoOutlet>("Fan");
                var first = fan.Link.SID;
                Assert.StartsWith("uuid:", first);

                // Lost and found again at the same place, once its first event is in: the
                // subscription is renewed.
                Assert.True(Wemo.Until(() => unit.Received.Contains(Event(18917, fan))));
                // refresh finds the stopped unit and marks the device unavailable. After the
                // restart, search finds it at the same place, and the unit logs a renewal of the
                // first SID.
                unit.Stop();
                wemo.Driver.refresh();
                Assert.False(fan.isAvailable);
                unit.Start();
                wemo.Driver.search();
                Assert.True(fan.isAvailable);
                Assert.Contains("SUBSCRIBE renew " + first, unit.Received);

                // A new listener: the old subscription is left and a new one made.
                Assert.True(wemo.Driver.Link(18918));
                // The unit gets a cancel for the old SID. A subscription with the new port's
                // callback follows and gives a different SID.
                Assert.Contains("UNSUBSCRIBE " + first, unit.Received);
                Assert.Contains(Callback(18918, fan), unit.Received);
                Assert.NotEqual(first, fan.Link.SID);

                // A listener that fails: the subscription is dropped.
                Assert.False(wemo.Driver.Link(18919));
                Assert.Equal(string.Empty, fan.Link.SID);
            }
        }

        [Fact]
        public void RefreshAndPollingReadEachDevice()
        {
            // With no listener the unit sends no events, so only reads can see its presses.
            using (var blocker = new TcpListener(IPAddress.Any, 18920))
            using (var wemo = new Wemo("127.0.0.20"))
            {
                blocker.Start();
                var unit = wemo.Unit("127.0.0.20", 49153, "Socket", "120", "Pump");
                // Link fails on the held port, so no events arrive and only reads can update the
                // device.
                wemo.Driver.Link(18920);
                var pump = wemo.Device<WemoOutlet>("Pump");

                unit.Press();
                // refresh reads the unit directly, picks up the press and reports On.
                wemo.Driver.refresh();
                Assert.True(pump.isOn);
                Assert.Contains("Pump: On", wemo.Updates);

                // Link runs again after pollingSeconds is set. The port is still held, but
                // periodic reads then catch the next press with no call from the test.
                wemo.Driver.pollingSeconds = 1;
                wemo.Driver.Link(18920);
                unit.Press();
                Assert.True(Wemo.Until(() => !pump.isOn));
                Assert.Contains("Pump: Off", wemo.Updates);
            }
        }

        [Fact]
        public void AUnitThatStopsAnsweringIsFoundOnItsNewPort()
        {
            using (var wemo = new Wemo("127.0.0.21"))
            {
                var unit = wemo.Unit("127.0.0.21", 49153, "Lightswitch", "121", "Porch");
                wemo.Driver.Link(18921);
                var porch = wemo.Device<WemoLight>("Porch");

                // The unit stops, and one with the same serial starts on another port. refresh
                // first reports the device unavailable, then finds it on the new port and
                // subscribes there.
                unit.Stop();
                var moved = wemo.Unit("127.0.0.21", 49154, "Lightswitch", "121", "Porch");
                wemo.Driver.refresh();

                // This update is the unavailable report sent before the unit is found again.
                Assert.Contains("Porch: Wemo Light (unavailable) off (Level:1)", wemo.Updates);
                Assert.True(porch.isAvailable);
                Assert.Equal(49154, porch.Link.Port);
                Assert.True(Wemo.Until(() => moved.Received.Contains(Callback(18921, porch))));
            }
        }

        [Fact]
        public void SearchAddsNewUnitsAndRebindsMovedOnes()
        {
            using (var wemo = new Wemo("127.0.0.22"))
            {
                var unit = wemo.Unit("127.0.0.22", 49153, "Socket", "122", "Tv");
                // Nothing answers at the listed address yet, so Link adds only the Tv.
                wemo.Driver.Link(18922, new[] { "127.0.0.23" });
                var tv = wemo.Device<WemoOutlet>("Tv");
                var first = tv.Link.SID;

                // Started after Link, so only the later search can add it.
                wemo.Unit("127.0.0.23", 49153, "Dimmer", "123", "Bed");
                unit.Stop();
                // Same serial on a new port, so search has to rebind the existing device instead
                // of adding a new one.
                var moved = wemo.Unit("127.0.0.22", 49155, "Socket", "122", "Tv");
                wemo.Driver.search();

                Assert.Equal(new[] { "Tv", "Bed" }, wemo.Added.Select(device => device.Name));
                // The same device object is kept and only its Link port changes.
                Assert.Same(tv, wemo.Device<WemoOutlet>("Tv"));
                Assert.Equal(49155, tv.Link.Port);
                // The old subscription is unknown at the new port, so a fresh one is made.
                Assert.Contains("SUBSCRIBE 412 " + first, moved.Received);
                Assert.True(Wemo.Until(() => moved.Received.Contains(Callback(18922, tv))));
            }
        }

        [Fact]
        public void DevicesTakeTheirNamesFromSetupAndUnknownKindsAreLeftOut()
        {
            using (var wemo = new Wemo("127.0.0.24"))
            {
                wemo.Unit("127.0.0.24", 49153, "Dimmer", "124", "Kitchen");
                // The Bridge kind is unsupported. The driver reads the unit's setup but adds no
                // device for it.
                var bridge = wemo.Unit("127.0.0.25", 49153, "Bridge", "125", "Bridge");
                wemo.Driver.Link(18923, new[] { "127.0.0.25" });

                var kitchen = Assert.Single(wemo.Driver.Devices);
                Assert.Contains("setup", bridge.Received);
                // ID is the unit's UDN, the name comes from setup, the model comes from the kind
                // through WemoNames.kind, and the MAC is in the dotted upper-case form that
                // WemoNames.mac gives.
                Assert.Equal(new[] { "uuid:Dimmer-1_0-124", "Kitchen", "Belkin", "Light Dimmer", "124", "94.10.3E.00.00.18", "WeMo_WW_2.00.11532.PVT-OWRT-Dimmer", "127.0.0.24" },
                             new[] { kitchen.ID, kitchen.Name, kitchen.Manufacturer, kitchen.Model, kitchen.SerialNumber, kitchen.MAC, kitchen.FirmwareVersion, kitchen.Address });
            }
        }

        [Fact]
        public void ConsoleGetsEveryLogAndDisposeStopsAll()
        {
            using (var wemo = new Wemo("127.0.0.26"))
            {
                var unit = wemo.Unit("127.0.0.26", 49153, "Socket", "126", "Desk");
                wemo.Driver.Link(18924);
                var log = new System.Collections.Concurrent.ConcurrentQueue<string>();

                // The console is hooked after Link, so the expected prefixes have to come from the
                // refresh and Dispose calls below.
                wemo.Driver.setConsole(log.Enqueue);
                wemo.Driver.refresh();
                wemo.Driver.Dispose();

                foreach (var start in new[] { "SOLNOTECWemo.refresh", "SOLNOTECPolling.PollNow", "Wemo Link read", "SOLNOTECHttp.POST", "SOLNOTECHttpCws.Dispose" })
                    Assert.Contains(log, line => line.StartsWith(start));
                Assert.False(wemo.Driver.isListening);
                // After Dispose, refresh sends nothing and Link returns false, so the unit's count
                // of received lines does not change.
                var asked = unit.Received.Length;
                wemo.Driver.refresh();
                Assert.False(wemo.Driver.Link(18924));
                Assert.Equal(asked, unit.Received.Length);
                // Binding the port again shows that Dispose released the driver's listener.
                var port = new TcpListener(IPAddress.Any, 18924);
                port.Start();
                port.Stop();
            }
        }

        [Fact]
        public void ReadSetupTakesOnlyTheAskedUnit()
        {
            using (var unit = new WemoUnitStub.WemoUnit("127.0.0.27", 49153, "Insight", "127", "Heater"))
            {
                unit.Start();

                // With no UDN given, readSetup accepts whichever unit answers. A matching UDN also
                // succeeds, while a different UDN or a port where nothing listens gives null.
                var setup = WemoLink.readSetup("127.0.0.27", 49153, null, null, null);
                Assert.Equal("uuid:Insight-1_0-127", setup.UDN);
                Assert.Equal("/upnp/event/basicevent1", setup.EventUrl);
                Assert.NotNull(WemoLink.readSetup("127.0.0.27", 49153, "uuid:Insight-1_0-127", null, null));
                Assert.Null(WemoLink.readSetup("127.0.0.27", 49153, "uuid:Insight-1_0-999", null, null));
                Assert.Null(WemoLink.readSetup("127.0.0.27", 49159, null, null, null));
            }
        }
    }
}
