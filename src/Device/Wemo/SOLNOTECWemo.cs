/*
 * Finds devices on the network, keeps one object per device, receives their event notifications
 * over HTTP and polls them on a timer. Link is the entry point: it checks the configured IPv4
 * addresses, starts the event listener, runs a first search and waits for it, then starts a
 * repeating search timer and polling. A search combines SSDP answers with direct probes of the
 * configured addresses, and each device it finds is created once per UDN. The device list, the
 * known addresses and the shutdown hand-off are guarded by aoDevices, and aoSearch lets only one
 * search run at a time. Dispose raises abShutDown, and every long step checks it before going on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Device.Wemo
{
    public class SOLNOTECWemo : SOLNOTEC.BaseClass.SOLNOTECBaseActions
    {
        public const int cEventPort = 8989;
        public const string cPath = "/wemo/";
        public const string cSearchTarget = "urn:Belkin:service:basicevent:1";
        public const int    cSearchMinutes = 10;
        public const int    cRetrySeconds = 60;
        public const int    cProbeSeconds = 120;
        public const int    cTimeoutSeconds = 3;
        /// <summary>
        /// For each configured host that does not answer SSDP, these ports are probed in the order
        /// listed.
        /// </summary>
        public static readonly int[] cPorts = { 49153, 49152, 49154, 49151, 49155, 49156, 49157, 49158, 49159 };

        private SOLNOTECHttpCws                apServer;                // device event sink
        private SOLNOTECTimer                  apSearchTimer;           // periodic discovery
        /// <summary>
        /// Read without a lock by search, poll and Link threads between their blocking steps.
        /// </summary>
        private volatile bool               abShutDown;              // true in dispose only
        private int                         anEventPort = cEventPort;// initial listen port
        private int                         anDiscoverySeconds = 5;  // initial discovery time
        /// <summary>
        /// Guards apDevices and apKnownIPs, and pairs the shutdown flag with device creation and
        /// timer start.
        /// </summary>
        private readonly object             aoDevices = new object();
        private readonly List<IWemoDevice>  apDevices = new List<IWemoDevice>();
        private readonly SOLNOTECPolling       apPolling = new SOLNOTECPolling();
        private readonly object             aoSearch = new object();
        private readonly object             aoStart = new object();
        /// <summary>
        /// Replaced as a whole by Link, and copied under aoDevices at the start of each search.
        /// </summary>
        private List<string>                apKnownIPs = new List<string>(); // known IP addresses
 
        /// <summary>
        /// Returns a copy, so callers can enumerate it while a search adds devices.
        /// </summary>
        public List<SOLNOTEC.BaseClass.SOLNOTECBaseDevice> Devices { get { lock (aoDevices) return apDevices.Select(feDevice => (SOLNOTEC.BaseClass.SOLNOTECBaseDevice)feDevice).ToList(); } }
        public int eventPort          { get { return anEventPort; } private set { anEventPort = value; } }
        public int discoverySeconds   { get { return anDiscoverySeconds; } set { anDiscoverySeconds = value; } }
        public bool isListening       { get { return apServer?.IsListening ?? false; } }

        public SOLNOTECWemo()
        {
            // Each polling tick reads the state of every known device.
            apPolling.onTimedout = () => aoPollDevices();
        }
        /// <summary>
        /// Shuts down in a set order: polling and the search timer first, then each device link,
        /// then the listener.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke("SOLNOTECWemo.Dispose");

            try
            {
                List<IWemoDevice> liDevices;

                lock (aoDevices)
                {
                    // The flag is set and the list copied under the same lock that aoCreateDevice
                    // checks before adding, so no device can join after this copy and escape
                    // disposal.
                    abShutDown = true;
                    liDevices = apDevices.ToList();
                }

                apPolling.Dispose();
                apSearchTimer?.Dispose();
                apSearchTimer = null;

                foreach (var leDevice in liDevices)
                    leDevice.Link.Dispose();

                apServer?.Dispose();
                apServer = null;
            }
            catch (Exception e)
            { onException?.Invoke("SOLNOTECWemo.Dispose", e); }
        }
        /// <summary>
        /// Devices created later take the console from onConsole in aoCreateDevice, so only the
        /// polling object, the listener and existing devices need it set here.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke("SOLNOTECWemo.setConsole");

            apPolling.onConsole = console;

            if (apServer != null)
                apServer.onConsole = console;

            foreach (var leDevice in getDevices ())
                leDevice.Link.Console(console);
        }
        internal List<IWemoDevice> getDevices()
        {
            onConsole?.Invoke("SOLNOTECWemo.getDevices");

            lock (aoDevices)
                return apDevices.ToList();
        }
        /// <summary>
        /// The result reports only whether the listener started. If it fails, the search, timer and
        /// polling still start: devices are found and polled but send no events. Returns false once
        /// Dispose has begun.
        /// </summary>
        public bool Link(int port = cEventPort, IEnumerable<string> addresses = null)
        {
            onConsole?.Invoke($"SOLNOTECWemo.Link ({port})");

            var lbResult = false;

            if (abShutDown) return false;

            lock (aoStart)
            {
                try
                {
                    onBegin?.Invoke();

                    var llAddresses = (addresses ?? new string[] { }).Select(feAddress => feAddress.Trim()).Where(feAddress => feAddress.Length > 0).Distinct().ToList();

                    foreach (var leBad in llAddresses.Where(feAddress => !aoIsValidIP(feAddress)))
                    {
                        onConsole?.Invoke("Invalid address ignored: " + leBad + ". Expected a numeric IPv4 address");
                        onInvalidIP?.Invoke();
                    }

                    // Invalid entries are dropped, so a later Link call with a new list fully
                    // replaces the hosts that get probed.
                    lock (aoDevices)
                        apKnownIPs = llAddresses.Where(feAddress => aoIsValidIP(feAddress)).ToList();

                    lbResult = abCreateServer(port);

                    // Dispose may run on another thread while Link blocks; aoShutDown then
                    // releases a listener that may have been created after Dispose disposed the
                    // old one.
                    if (abShutDown) { aoShutDown(); return false; }

                    aoSearchDevices(true);

                    if (abShutDown) { aoShutDown(); return false; }

                    // The count includes devices found by earlier Link calls or searches.
                    if (getDevices().Count == 0)
                        onError?.Invoke("No devices responded; the Wemo may be unreachable or the port may be blocked by a firewall");

                    // Any earlier timer is replaced so that repeated Link calls do not stack
                    // searches. A new search runs every 600 seconds (10 × 60). Started under
                    // aoDevices, where Dispose sets abShutDown, so Dispose stops what starts here.
                    lock (aoDevices)
                    {
                        if (abShutDown) { aoShutDown(); return false; }

                        apSearchTimer?.Dispose();
                        apSearchTimer = new SOLNOTECTimer(() => aoSearchDevices(), cSearchMinutes * 60, true, false);
                        apPolling.Start(pollingSeconds);
                    }
                }
                catch (Exception e)
                { onException?.Invoke("SOLNOTECWemo.Link", e); }
                finally
                {
                    onEnd?.Invoke();
                }
            }

            return lbResult;
        }
        /// <summary>
        /// An out-of-range port falls back to cEventPort, so 0 or 70000 both become 8989. Asking
        /// again for the port already being listened on returns true with no restart, and devices
        /// keep their subscriptions. Otherwise the old listener is disposed first to free its port.
        /// </summary>
        private bool abCreateServer(int port)
        {
            var lbDuplicate = false;

            onConsole?.Invoke($"SOLNOTECWemo.CreateServer ({port})");

            if (port <= 0 || port > 65535)
                port = cEventPort;

            if (port == eventPort && isListening)
                return true;

            apServer?.Dispose();
            apServer = null;

            eventPort = port; // updated before the probes so each device is handed the right URL to subscribe against

            var ldServer = new SOLNOTECHttpCws();

            ldServer.onConsole   = onConsole;
            ldServer.onException = onException;

            // The flag only chooses which error message is reported below.
            ldServer.onDuplicate = () => lbDuplicate = true;

            ldServer.onRequest = aoProcess;

            if (!ldServer.IsSupported || !ldServer.Link($"http://*:{port}{cPath}"))
            {
                ldServer.Dispose();

                onError?.Invoke(lbDuplicate
                    ? $"Port {port} is already served by another listener in this process"
                    : $"Unable to listen on port {port}; the port may be in use or blocked by a firewall. The Wemo will not send events");

                // Without a listener, device subscriptions would point at nothing, so each link
                // cancels its own.
                foreach (var leDevice in getDevices())
                    leDevice.Link.Cancel();

                return false;
            }

            apServer = ldServer;

            // Each device subscribes again against the URL built from the new eventPort.
            foreach (var leDevice in getDevices())
                leDevice.Link.Resub();

            return true;
        }
        /// <summary>
        /// Releases only the listener; Dispose handles devices, the timer and polling.
        /// </summary>
        private void aoShutDown()
        {
            onConsole?.Invoke("SOLNOTECWemo.ShutDown");

            apServer?.Dispose();
            apServer = null;
        }
        /// <summary>
        /// Called by the search timer; any exception is passed to onException and never leaves the
        /// callback.
        /// </summary>
        private void aoSearchDevices()
        {
            onConsole?.Invoke("SOLNOTECWemo.SearchDevices");

            try
            {
                if (!abShutDown)
                    search();
            }
            catch (System.Exception e)
            { onException?.Invoke("SOLNOTECWemo.SearchDevices", e); }
        }
        /// <summary>
        /// A manual search that returns at once if another search is already running.
        /// </summary>
        public void search()
        {
            onConsole?.Invoke("SOLNOTECWemo.search");

            aoSearchDevices(false);
        }
        /// <summary>
        /// With wait true the caller waits for any running search to finish, as the first search in
        /// Link does. With wait false the call returns at once if a search is already running, so
        /// timer ticks and manual search calls never queue up behind each other.
        /// </summary>
        private void aoSearchDevices(bool wait)
        {
            onConsole?.Invoke($"SOLNOTECWemo.SearchDevices ({wait})");

            if (wait)
                Monitor.Enter(aoSearch);
            else if (!Monitor.TryEnter(aoSearch))
                return;

            try
            {
                List<string> llKnown;

                lock (aoDevices)
                    llKnown = apKnownIPs.ToList();

                List<SOLNOTECSsdpDevice> llDevices;

                // Known addresses are given to the search as well, and discoverySeconds sets how
                // long it listens for answers.
                using (var ldSearch = new SOLNOTECSsdp(){ onConsole = onConsole, onException = onException, })
                    llDevices = ldSearch.Search(cSearchTarget, discoverySeconds, llKnown);

                var llAnnounced = new HashSet<string> ();

                foreach (var leDevice in llDevices.Where(feDevice => feDevice.isWemo))
                {
                    // A location that is not an absolute URI is skipped. The host of each one that
                    // parses is recorded so the probe loop below leaves it alone.
                    if (!Uri.TryCreate (leDevice.Location, UriKind.Absolute, out var llLocation))
                        continue;
                    llAnnounced.Add(llLocation.Host);
                    aoCreateDevice(llLocation.Host, llLocation.Port);
                }

                // Probes only configured hosts that SSDP did not announce and that no existing
                // device already uses, with a case-insensitive host match.
                foreach (var leHost in llKnown.Where(feHost => !llAnnounced.Contains(feHost)))
                {
                    if (getDevices().Any(feExisting => string.Equals(feExisting.Link.Host, leHost, StringComparison.OrdinalIgnoreCase)))
                        continue; // already connected

                    // The loop does not stop at the first port that answers. A later answering
                    // port with the same UDN only rebinds the existing device inside
                    // aoCreateDevice.
                    foreach (var lePort in cPorts)
                    {
                        // Returning here still runs finally, which releases aoSearch.
                        if (abShutDown)
                            return;

                        // Passing no exception handler keeps failed probes on closed ports out of
                        // onException.
                        var llProbe = WemoLink.readSetup(leHost, lePort, null, onConsole, null);

                        if (llProbe == null)
                            continue;

                        aoCreateDevice(leHost, lePort, llProbe);
                    }
                }
            }
            catch (System.Exception e)
            { onException?.Invoke("SOLNOTECWemo.search", e); }
            finally
            {
                Monitor.Exit(aoSearch);
            }
        }
        /// <summary>
        /// Reads the setup when the caller has none, ignores unknown kinds, and keys devices by
        /// UDN. A known UDN is rebound to the host and port it was just found at. A new one is
        /// read, announced and then subscribed.
        /// </summary>
        private void aoCreateDevice(string host, int port, WemoSetup setup = null)
        {
            onConsole?.Invoke($"SOLNOTECWemo.CreateDevice ({host}, {port})");

            try
            {
                if (abShutDown)
                    return;

                if (setup == null)
                    setup = WemoLink.readSetup(host, port, null, onConsole, onException);

                if (setup == null || abShutDown)
                    return;

                var leKind = WemoLink.kindOf(setup.UDN);

                if (leKind == WemoKind.unknown)
                {
                    onConsole?.Invoke($"Unrecognized Wemo device ignored: {setup.UDN} ({setup.ModelName})");
                    return;
                }

                IWemoDevice leDevice = null;
                var announce = false;

                lock (aoDevices)
                {
                    // Checked again under the lock Dispose uses, so a device cannot be added after
                    // Dispose has copied the list.
                    if (abShutDown)
                        return;

                    leDevice = apDevices.FirstOrDefault(feExisting => feExisting.ID == setup.UDN);

                    if (leDevice == null)
                    {
                        leDevice = aoCreateDevice (leKind, setup, host, port);

                        apDevices.Add(leDevice);
                        announce = true;
                    }
                }

                // Announcing happens outside the lock. The first read runs before onAdd, so the
                // control system is first told of the device with its current state, and aSubscribe
                // is set only after that.
                if (!announce)
                {
                    leDevice.Link.Rebind(host, port, setup);
                    return;
                }

                leDevice.Link.read();

                aoDeviceAdded ((SOLNOTECBaseDevice)leDevice);

                leDevice.Link.aSubscribe = true;
                leDevice.Link.Subscribe();
            }
            catch (System.Exception ex)
            { onException?.Invoke($"SOLNOTECWemo.CreateDevice ({host}, {port})", ex); }
        }
        /// <summary>
        /// Plug, insight and outdoor plug kinds become outlets; every other known kind becomes a
        /// light.
        /// </summary>
        private IWemoDevice aoCreateDevice(WemoKind kind, WemoSetup setup, string host, int port)
        {
            onConsole?.Invoke($"SOLNOTECWemo.CreateDevice ({kind}, {setup.UDN})");

            IWemoDevice lDevice;

            if (kind == WemoKind.plug || kind == WemoKind.insight || kind == WemoKind.outdoorPlug)
                lDevice = new WemoOutlet (this, kind, setup, host, port);
            else
                lDevice = new WemoLight (this, kind, setup, host, port);

            var lBase = (SOLNOTECBaseDevice)lDevice;

            lBase.onConsole   = onConsole;
            lBase.onException = onException;

            return lDevice;
        }
        /// <summary>
        /// Iterates a copy, so a device added during a poll is first read on the next tick. Stops
        /// early once shutdown begins.
        /// </summary>
        private void aoPollDevices()
        {
            onConsole?.Invoke("SOLNOTECWemo.PollDevices");

            try
            {
                foreach (var leDevice in getDevices())
                {
                    if (abShutDown)
                        return;
                    leDevice.Link.read();
                }
            }
            catch (Exception e)
            { onException?.Invoke("SOLNOTECWemo.PollDevices", e); }
        }
        /// <summary>
        /// Asks the polling object for an immediate poll instead of waiting for the next interval.
        /// </summary>
        public void refresh()
        {
            onConsole?.Invoke("SOLNOTECWemo.refresh");

            apPolling.PollNow();
        }
        internal void aoDeviceAdded(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"SOLNOTECWemo.CreateDevice (event): {device.ID}-{device.Name}");

            onAdd?.Invoke(device);
        }
        internal void aoDeviceValueChanged(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"SOLNOTECWemo.DeviceValueChanged (event): {device.ID}-{device}");

            onUpdate?.Invoke(device);
        }
        internal string aoServerAddress(WemoLink link)
        {
            onConsole?.Invoke($"SOLNOTECWemo.ServerAddress: {link.UDN}");

            if (!isListening)
                return string.Empty;

            var lsAddress = SOLNOTECUdp.localAddressFor(link.Host, onConsole, onException);

            return lsAddress == string.Empty ? string.Empty : $"http://{lsAddress}:{eventPort}{cPath}{link.Key}";
        }
        private bool aoIsValidIP(string address)
        {
            onConsole?.Invoke($"aoIsValidIP: {address}");

            // IPAddress.TryParse also accepts IPv6 and short forms such as "10", so only an IPv4
            // address written in its own dotted form passes.
            return System.Net.IPAddress.TryParse(address, out var llAddress) && llAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && llAddress.ToString() == address;
        }
        /// <summary>
        /// Routes one event to its device by the key in the path. "/wemo/k1/?x" is trimmed to
        /// "wemo/k1/?x", loses "wemo/" to give "k1/?x", and is cut at the first '/' or '?' to give
        /// "k1". An unknown key is ignored, and an event with no properties changes nothing.
        /// </summary>
        private void aoProcess(string path, string body)
        {
            onConsole?.Invoke($"SOLNOTECWemo.Process: {path}\r{body}");

            try
            {
                var lsPath = (path ?? string.Empty).Trim('/');

                if (lsPath.StartsWith(cPath.TrimStart('/')))
                    lsPath = lsPath.Substring(cPath.TrimStart('/').Length);

                var liQuery = lsPath.IndexOfAny(new[] { '/', '?' });

                if (liQuery >= 0)
                    lsPath = lsPath.Substring(0, liQuery);

                IWemoDevice leDevice;
                lock (aoDevices)
                    leDevice = apDevices.FirstOrDefault(feDevice => feDevice.Link.Key == lsPath);
                if (leDevice == null)
                {
                    onConsole?.Invoke($"Event for unknown device ignored: key={lsPath}");
                    return;
                }

                var llProperties = WemoLink.properties(body);

                if (llProperties.Count > 0)
                    leDevice.Link.apply(llProperties);
            }
            catch (Exception e)
            { onException?.Invoke("SOLNOTECWemo.Process", e); }
        }
    }
}
