/*
 * Talks to one Wemo device over UPnP. SOAP calls to the basicevent control URL read and set its
 * binary state, and SUBSCRIBE and UNSUBSCRIBE requests on the event URL keep an event subscription
 * alive. Replies go through apply, which updates the device object under a lock and tells the
 * owner when its shown state or availability changed. Set requests are parked in a single slot and
 * run when the poller dequeues, so only the latest pending one is sent. A request with no answer
 * marks the device unavailable and, at most once per probe interval, rereads setup.xml on the
 * known and other ports to find it again; Subscribe reschedules itself through one replaceable
 * timer, and Dispose ends this by setting aDone first.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace SOLNOTEC.Device.Wemo
{
    public partial class WemoLink : IDisposable
    {
        /// <summary>
        /// Both callbacks start as the owner's and may be null, so uses copy the field to a local
        /// and check it before calling.
        /// </summary>
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public string UDN { get; private set; }
        /// <summary>
        /// Key keeps only the ASCII letters and digits of UDN, e.g. "uuid:Socket-1_0-AB12" gives
        /// "uuidSocket10AB12"; it names the poller queue.
        /// </summary>
        public string Key { get; private set; }
        public string Host { get; private set; }
        public int Port { get; private set; }
        public string ControlUrl { get; private set; }
        public string EventUrl { get; private set; }

        /// <summary>
        /// Read under aDetailLock because several methods replace the SID under that same lock.
        /// </summary>
        public string SID
        {
            get
            {
                lock (aDetailLock) return aSID;
            }
        }

        public bool isAvailable
        {
            get
            {
                return aBase.isAvailable;
            }
        }

        internal SOLNOTECBaseDevice aBase;
        /// <summary>
        /// aSubscribe gates every call to the owner's aoDeviceValueChanged; replies are still
        /// applied to the device when it is false.
        /// </summary>
        internal volatile bool aSubscribe;
        private readonly SOLNOTECWemo aOwner;
        private readonly IWemoDevice aDevice;
        /// <summary>
        /// aControlLock serializes use of the shared aControl client, so Answered, Succeeded,
        /// Status and Response read after a request belong to that request; it also guards Host,
        /// Port and the URLs when they change.
        /// </summary>
        private readonly object aControlLock = new object();
        /// <summary>
        /// aDetailLock guards aSID, aEpoch, aFail, aOnNext and aSubscription.
        /// </summary>
        private readonly object aDetailLock = new object();
        /// <summary>
        /// aStateLock makes each availability check and update on aBase atomic with the device's
        /// state change.
        /// </summary>
        private readonly object aStateLock = new object();
        /// <summary>
        /// Taken with TryEnter, so at most one Subscribe runs at a time.
        /// </summary>
        private readonly object aSubscribeLock = new object();
        private readonly SOLNOTECHttp aControl = new SOLNOTECHttp(false, true);
        private readonly PCQueue<bool> aPoller;
        /// <summary>
        /// One-slot pending command: setState overwrites it and Poll takes and clears it.
        /// </summary>
        private Action aOnNext;
        private SOLNOTECTimer aSubscription;
        private string aSID = string.Empty;
        /// <summary>
        /// Time of the last rediscovery attempt; starting at MinValue lets the first failure probe
        /// at once.
        /// </summary>
        private DateTime aTry = DateTime.MinValue;
        /// <summary>
        /// Consecutive failed subscribe attempts, reset by any successful one.
        /// </summary>
        private int aFail;
        /// <summary>
        /// Bumped by Resub; a Subscribe whose snapshot no longer matches drops its result.
        /// </summary>
        private int aEpoch;
        /// <summary>
        /// Holds 0 or 1 and is swapped with Interlocked.Exchange so only one Fail runs rediscovery
        /// at a time.
        /// </summary>
        private int aLoop;
        /// <summary>
        /// Set first by Dispose and checked before network work and before a timer is created.
        /// </summary>
        private volatile bool aDone;

        /// <summary>
        /// The callbacks are copied from the owner before Link so its log line can use them; Link
        /// runs before the poller exists but touches only Host, Port, aBase and aControl. Queued
        /// set requests are handled by Poll when dequeued.
        /// </summary>
        internal WemoLink(SOLNOTECWemo pOwner, IWemoDevice pDevice, WemoSetup pSetup, string pHost, int pPort)
        {
            aOwner = pOwner;
            aDevice = pDevice;
            aBase = (SOLNOTECBaseDevice)pDevice;
            UDN = pSetup.UDN;
            Key = new string(pSetup.UDN.Where(Letter).ToArray());
            ControlUrl = pSetup.ControlUrl;
            EventUrl = pSetup.EventUrl;
            onConsole = pOwner.onConsole;
            onException = pOwner.onException;
            aControl.onConsole = onConsole;
            aControl.onException = onException;
            Link(pHost, pPort);
            aPoller = new PCQueue<bool>("Wemo" + Key, ThreadPriority.Normal, 100);
            aPoller.onException += Error;
            aPoller.onDequeued += Poll;
        }

        /// <summary>
        /// aDone is set before the timer is disposed, so a Delay racing with Dispose creates no new
        /// timer. Exceptions while disposing are reported, not thrown.
        /// </summary>
        public void Dispose()
        {
            var on = onConsole;
            if (on != null) on("Wemo Link Dispose " + UDN);
            try
            {
                aDone = true;
                lock (aDetailLock)
                {
                    var timer = aSubscription;
                    if (timer != null) timer.Dispose();
                    aSubscription = null;
                    aSID = string.Empty;
                }
                aPoller.Dispose();
                aControl.Dispose();
            }
            catch (Exception ex)
            {
                var error = onException;
                if (error != null) error("Wemo Link Dispose " + UDN, ex);
            }
        }

        /// <summary>
        /// Replaces the log sink on this link, its HTTP client and the base device; onException
        /// stays as it was.
        /// </summary>
        internal void Console(Action<string> console)
        {
            onConsole = console;
            { var write = onConsole; if (write != null) write("Wemo Link Console " + UDN); }
            aControl.onConsole = console;
            aBase.onConsole = console;
        }

        /// <summary>
        /// Points the shared HTTP client at the new host and port and records the host as the
        /// device's address; callers hold aControlLock except during construction.
        /// </summary>
        private void Link(string pHost, int pPort)
        {
            { var write = onConsole; if (write != null) write("Wemo Link Link HERE " + UDN + " " + pHost + " " + pPort); }
            Host = pHost;
            Port = pPort;
            aBase.Address = pHost;
            aControl.Link("http://" + pHost + ":" + pPort, SOLNOTECWemo.cTimeoutSeconds, "GET");
        }

        /// <summary>
        /// Relinks only when host or port moved but always takes the new URLs. If the address
        /// changed or the device is unavailable, it reads the state and subscribes right away;
        /// otherwise the running subscription timer is left alone.
        /// </summary>
        internal void Rebind(string pHost, int pPort, WemoSetup pSetup)
        {
            { var write = onConsole; if (write != null) write("Wemo Link Console HERE " + UDN + " " + pHost + " " + pPort); }
            var changed = false;
            lock (aControlLock)
            {
                if (pHost != Host || pPort != Port)
                {
                    Link(pHost, pPort);
                    changed = true;
                }
                ControlUrl = pSetup.ControlUrl;
                EventUrl = pSetup.EventUrl;
            }
            if (changed || !isAvailable)
            {
                read();
                Subscribe();
            }
        }

        /// <summary>
        /// Sends GetBinaryState with no arguments and hands the reply to apply; when no answer
        /// came, Command has already called Fail.
        /// </summary>
        public void read()
        {
            var write = onConsole;
            if (write != null) write("Wemo Link read " + UDN);
            var post = Command("GetBinaryState", null);
            if (post != null) apply(post);
        }

        internal void setState(int pBinaryState, int pFaultState)
        {
            { var write = onConsole; if (write != null) write("Wemo Link setState " + UDN + " " + pBinaryState + " " + pFaultState); }
            setState(pBinaryState, "FaultState", pFaultState);
        }

        /// <summary>
        /// As setState, but the second value is the brightness.
        /// </summary>
        internal void set(int pBinaryState, int pBrightness)
        {
            { var write = onConsole; if (write != null) write("Wemo Link set " + UDN + " " + pBinaryState + " " + pBrightness); }
            setState(pBinaryState, "brightness", pBrightness);
        }

        /// <summary>
        /// E.g. set(1, 60) sends BinaryState=1 and brightness=60, while setState(1, 0) sends only
        /// BinaryState=1. Several calls before the poller runs send only the last one, and the
        /// extra queued items find the slot empty.
        /// </summary>
        private void setState(int pBinaryState, string pName, int pValue)
        {
            var values = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("BinaryState", pBinaryState.ToString()) };
            // The second value is sent only when positive; zero or less leaves it out.
            if (pValue > 0) values.Add(new KeyValuePair<string, string>(pName, pValue.ToString()));
            lock (aDetailLock)
            {
                aOnNext = () => apply("SetBinaryState", null, values);
            }
            aPoller.TryEnqueue(true);
        }

        /// <summary>
        /// Sends the action and applies its reply as read does; pDone, when given, runs after.
        /// </summary>
        private void apply(string pAction, Action pDone, List<KeyValuePair<string, string>> pValues)
        {
            { var write = onConsole; if (write != null) write("Wemo Link apply " + UDN + " " + pAction + " " + string.Join(" ", pValues.Select(Show))); }
            var post = Command(pAction, pValues);
            if (post != null) apply(post);
            if (pDone != null) pDone();
        }

        /// <summary>
        /// The dequeued bool is ignored. The work is swapped out under aDetailLock and run outside
        /// it, so a new setState can park its request while this one is on the network.
        /// </summary>
        private void Poll(bool pAny)
        {
            { var write = onConsole; if (write != null) write("Wemo Link Poll " + UDN); }
            Action work;
            lock (aDetailLock)
            {
                work = aOnNext;
                aOnNext = null;
            }
            if (work != null) work();
        }

        /// <summary>
        /// Compares aBase.ToString() before and after the device applies the values, and counts a
        /// return from unavailable as a change. For an outlet, "(Not Available) Off" becoming
        /// "Off", or "Off" becoming "On", notifies; a repeated "On" does not. The owner is told
        /// outside the lock.
        /// </summary>
        internal void apply(Dictionary<string, string> values)
        {
            { var write = onConsole; if (write != null) write("Wemo Link apply " + UDN + " " + string.Join(" ", values.Select(Show))); }
            bool changed;
            lock (aStateLock)
            {
                var old = aBase.ToString();
                var available = aBase.isAvailable;
                aBase.isAvailable = true;
                aDevice.apply(values);
                changed = !available || aBase.ToString() != old;
            }
            if (aSubscribe && changed) aOwner.aoDeviceValueChanged(aBase);
        }

        /// <summary>
        /// Marks the device unavailable and notifies only on that transition. Rediscovery then runs
        /// on one thread at a time and at most once per cProbeSeconds; when it finds the device,
        /// read restores availability, the SID is dropped so the next Subscribe starts a new
        /// subscription instead of renewing, and Delay(1) schedules it. A Fail raised by read
        /// inside this block stops at the aLoop check.
        /// </summary>
        private void Fail()
        {
            { var write = onConsole; if (write != null) write("Wemo Link Fail " + UDN); }
            var marked = false;
            lock (aStateLock)
            {
                if (aBase.isAvailable)
                {
                    aBase.isAvailable = false;
                    marked = true;
                }
            }
            if (marked && aSubscribe) aOwner.aoDeviceValueChanged(aBase);
            if (aDone || Interlocked.Exchange(ref aLoop, 1) == 1) return;
            try
            {
                if ((DateTime.UtcNow - aTry).TotalSeconds < SOLNOTECWemo.cProbeSeconds) return;
                aTry = DateTime.UtcNow;
                if (!Discover()) return;
                read();
                lock (aDetailLock) aSID = string.Empty;
                Delay(1);
            }
            finally
            {
                Interlocked.Exchange(ref aLoop, 0);
            }
        }

        /// <summary>
        /// Tries the current port first, then each cPorts entry except it, and requires setup.xml
        /// to carry the same UDN. The first match relinks if the port differs and takes that
        /// setup's URLs; the host never changes here. readSetup errors go unreported because no
        /// exception callback is passed.
        /// </summary>
        private bool Discover()
        {
            { var write = onConsole; if (write != null) write("Wemo Link Discover " + UDN + " " + Host); }
            foreach (var port in new[] { Port }.Concat(SOLNOTECWemo.cPorts.Where(Other)))
            {
                if (aDone) return false;
                var setup = readSetup(Host, port, UDN, onConsole, null);
                if (setup == null) continue;
                lock (aControlLock)
                {
                    if (port != Port) Link(Host, port);
                    ControlUrl = setup.ControlUrl;
                    EventUrl = setup.EventUrl;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a SOAP envelope for the basicevent service with one element per setting, named by
        /// the key with its value escaped; the key itself is not escaped.
        /// </summary>
        private Dictionary<string, string> Command(string pAction, List<KeyValuePair<string, string>> pSettings)
        {
            { var write = onConsole; if (write != null) write("Wemo Link Command " + UDN + " " + pAction); }
            if (aDone) return null;
            var body = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            body.Append("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">");
            body.Append("<s:Body><u:" + pAction + " xmlns:u=\"urn:Belkin:service:basicevent:1\">");
            foreach (var pair in pSettings ?? new List<KeyValuePair<string, string>>())
                body.Append("<" + pair.Key + ">" + SecurityElement.Escape(pair.Value) + "</" + pair.Key + ">");
            body.Append("</u:" + pAction + "></s:Body></s:Envelope>");
            var headers = new Dictionary<string, string>
            {
                { "SOAPACTION", "\"urn:Belkin:service:basicevent:1#" + pAction + "\"" },
                { "Content-Type", "text/xml; charset=\"utf-8\"" }
            };
            string text;
            bool ok, good;
            // The request and the reads of Answered and Succeeded share one lock, so another
            // request on aControl cannot overwrite the result in between.
            lock (aControlLock)
            {
                text = aControl.postString(ControlUrl, body.ToString(), headers, "GET");
                ok = aControl.Answered;
                good = aControl.Succeeded;
            }
            // Only a missing answer counts as the device being gone and triggers Fail; an error
            // reply or one carrying a SOAP faultcode just returns null.
            if (!ok)
            {
                { var write = onConsole; if (write != null) write("Wemo Link Command " + UDN + " " + pAction + " no answer"); }
                Fail();
                return null;
            }
            if (!good || text.IndexOf("<faultcode", StringComparison.Ordinal) >= 0)
            {
                { var write = onConsole; if (write != null) write("Wemo Link Command " + UDN + " " + pAction + " failed " + text + " "); }
                return null;
            }
            // The reply's values sit under the element named after the action plus Response, e.g.
            // GetBinaryStateResponse holding BinaryState.
            return properties(text, pAction + "Response");
        }

        /// <summary>
        /// Reads the child elements of the first element whose local name matches action exactly,
        /// ignoring namespace prefixes. A repeated child name keeps the last value, and lookups
        /// ignore case. Malformed XML gives an empty dictionary.
        /// </summary>
        internal static Dictionary<string, string> properties(string xml, string action)
        {
            var output = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // A null XmlResolver keeps the parser from fetching external resources named in
                // the reply.
                var doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(xml);
                foreach (XmlNode node in doc.GetElementsByTagName("*"))
                {
                    if (node.LocalName != action) continue;
                    foreach (XmlNode item in node.ChildNodes)
                        if (item.NodeType == XmlNodeType.Element) output[item.LocalName] = item.InnerText ?? string.Empty;
                    break;
                }
            }
            catch (Exception) { }
            return output;
        }

        /// <summary>
        /// Unlike the overload, merges the children of every element named property, so a later one
        /// overwrites an earlier child of the same name.
        /// </summary>
        public static Dictionary<string, string> properties(string xml)
        {
            var output = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(xml);
                foreach (XmlNode node in doc.GetElementsByTagName("*"))
                {
                    if (node.LocalName != "property") continue;
                    foreach (XmlNode item in node.ChildNodes)
                        if (item.NodeType == XmlNodeType.Element) output[item.LocalName] = item.InnerText ?? string.Empty;
                }
            }
            catch (Exception) { }
            return output;
        }

        /// <summary>
        /// Takes the text before the first pipe, e.g. "8|1234|0" gives 8 and " 1 " gives 1; null,
        /// empty or non-numeric text gives -1.
        /// </summary>
        public static int state(string value)
        {
            int output;
            return int.TryParse((value ?? string.Empty).Split('|')[0].Trim(), out output) ? output : -1;
        }

        /// <summary>
        /// Matches case-insensitively after an optional "uuid:" prefix, e.g. "uuid:Socket-1_0-221"
        /// gives plug and "uuid:Other-1_0-221" gives unknown.
        /// </summary>
        public static WemoKind kindOf(string udn)
        {
            var text = (udn ?? string.Empty).ToLowerInvariant();
            if (text.StartsWith("uuid:")) text = text.Substring(5);
            if (text.StartsWith("socket-1_0-")) return WemoKind.plug;
            if (text.StartsWith("insight-1_0-")) return WemoKind.insight;
            if (text.StartsWith("outdoorplug-1_0-")) return WemoKind.outdoorPlug;
            if (text.StartsWith("lightswitch-1_0-")) return WemoKind.lightSwitch;
            if (text.StartsWith("dimmer_v2-1_0-")) return WemoKind.dimmerV2;
            if (text.StartsWith("dimmer-1_0-")) return WemoKind.dimmer;
            return WemoKind.unknown;
        }

        /// <summary>
        /// Fetches /setup.xml with its own short-lived HTTP client, so it never touches a link's
        /// shared client or lock. It returns null on a failed fetch, a missing device element, an
        /// empty UDN, or, when udn is given, a UDN that differs under exact comparison; exceptions
        /// are reported and also give null.
        /// </summary>
        public static WemoSetup readSetup(string host, int port, string udn, Action<string> console, Action<string, Exception> exception)
        {
            { if (console != null) console("Wemo Link readSetup here " + host + " " + port + " " + udn); }
            try
            {
                string body;
                using (var http = new SOLNOTECHttp(false, true))
                {
                    http.onConsole = console;
                    http.onException = exception;
                    http.Link("http://" + host + ":" + port, SOLNOTECWemo.cTimeoutSeconds, "GET");
                    body = http.getString("/setup.xml", 1);
                    if (!http.Succeeded || string.IsNullOrEmpty(body)) return null;
                }
                var doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(body);
                // node searches the whole document, so this is the first device element in
                // document order, the outermost one.
                var device = node(doc, "device");
                if (device == null) return null;
                var setup = new WemoSetup
                {
                    UDN = text(device, "UDN"),
                    FriendlyName = text(device, "friendlyName"),
                    ModelName = text(device, "modelName"),
                    SerialNumber = text(device, "serialNumber"),
                    MacAddress = text(device, "macAddress"),
                    FirmwareVersion = text(device, "firmwareVersion")
                };
                if (setup.UDN == string.Empty) return null;
                if (!string.IsNullOrEmpty(udn) && setup.UDN != udn)
                {
                    if (console != null) console("Wemo Link readSetup here " + host + " " + port + " " + setup.UDN + " expected " + udn);
                    return null;
                }
                // Only the first service whose type contains basicevent is used. A missing leading
                // slash is added, e.g. "upnp/control/basicevent1" becomes
                // "/upnp/control/basicevent1", and an empty URL keeps the WemoSetup default.
                foreach (XmlNode node in doc.GetElementsByTagName("*"))
                {
                    if (node.LocalName != "service") continue;
                    if (text(node, "serviceType").IndexOf("basicevent", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var control = text(node, "controlURL");
                    var events = text(node, "eventSubURL");
                    if (control != string.Empty) setup.ControlUrl = control.StartsWith("/") ? control : "/" + control;
                    if (events != string.Empty) setup.EventUrl = events.StartsWith("/") ? events : "/" + events;
                    break;
                }
                return setup;
            }
            catch (Exception ex)
            {
                if (exception != null) exception("Wemo Link readSetup " + host + " " + port, ex);
                return null;
            }
        }

        private static XmlNode node(XmlDocument doc, string path)
        {
            foreach (XmlNode node in doc.GetElementsByTagName("*"))
                if (node.LocalName == path) return node;
            return null;
        }

        /// <summary>
        /// Looks only at direct children and returns the first match trimmed, or an empty string.
        /// </summary>
        private static string text(XmlNode root, string name)
        {
            foreach (XmlNode node in root.ChildNodes)
                if (node.NodeType == XmlNodeType.Element && node.LocalName == name) return (node.InnerText ?? string.Empty).Trim();
            return string.Empty;
        }

        /// <summary>
        /// Sends one SUBSCRIBE and leaves a next attempt scheduled in every outcome except disposal
        /// or an empty callback address.
        /// </summary>
        internal void Subscribe()
        {
            { var write = onConsole; if (write != null) write("Wemo Link Subscribe " + UDN); }
            // If another Subscribe is running, this one reschedules itself with Delay(1) instead
            // of waiting.
            if (!Monitor.TryEnter(aSubscribeLock))
            {
                Delay(1);
                return;
            }
            try
            {
                if (aDone) return;
                var ip = aOwner.aoServerAddress(this);
                // With no local address from the owner, the timer stops and the SID is forgotten;
                // nothing retries until Subscribe is called again.
                if (ip == string.Empty)
                {
                    { var write = onConsole; if (write != null) write("Wemo Link Subscribe " + UDN + " dhcp ip"); }
                    Cancel();
                    return;
                }
                string previous;
                int epoch;
                lock (aDetailLock)
                {
                    previous = aSID;
                    epoch = aEpoch;
                }
                var headers = new Dictionary<string, string>
                {
                    { "TIMEOUT", "Second-300" },
                    { "Content-Type", "text/xml; charset=\"utf-8\"" }
                };
                // A held SID makes this a renewal that sends only SID; a new subscription sends
                // CALLBACK with the local address and NT upnp:event instead, as UPnP eventing
                // requires.
                if (previous != string.Empty) headers["SID"] = previous;
                else
                {
                    headers["CALLBACK"] = "<" + ip + ">";
                    headers["NT"] = "upnp:event";
                }
                var sid = string.Empty;
                var duration = string.Empty;
                bool ok;
                int status;
                lock (aControlLock)
                {
                    aControl.sendString("SUBSCRIBE", EventUrl, null, headers, "GET");
                    ok = aControl.Answered;
                    status = aControl.Status;
                    IEnumerable<string> found;
                    if (aControl.Response != null && aControl.Response.Headers.TryGetValues("SID", out found))
                        sid = found.FirstOrDefault() ?? string.Empty;
                    if (aControl.Response != null && aControl.Response.Headers.TryGetValues("TIMEOUT", out found))
                        duration = found.FirstOrDefault() ?? string.Empty;
                }
                if (aDone) return;
                // A renewal counts as success even if the reply has no SID; the old SID is then
                // kept.
                if (ok && status == 200 && (sid != string.Empty || previous != string.Empty))
                {
                    var delay = 300;
                    const string heading = "Second-";
                    int parsed;
                    // Substring skips "Second-". Missing, unparsable or zero values keep 300,
                    // and larger values are capped at 300.
                    if (duration.StartsWith(heading, StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(duration.Substring(heading.Length), out parsed) && parsed > 0)
                        delay = Math.Min(300, parsed);
                    var restart = false;
                    lock (aDetailLock)
                    {
                        // If Resub ran during the request, this result is stale: its SID is
                        // unsubscribed and Delay(1) schedules a new attempt, which subscribes
                        // afresh because Resub cleared aSID.
                        restart = epoch != aEpoch;
                        if (!restart && sid != string.Empty) aSID = sid;
                        aFail = 0;
                    }
                    if (restart)
                    {
                        Leave(sid != string.Empty ? sid : previous);
                        Delay(1);
                    }
                    else
                    {
                        // Renews at three quarters of the granted time but no sooner than 30, e.g.
                        // 300 gives 225 and 20 gives 30.
                        Delay(Math.Max(30, delay * 3 / 4));
                        { var write = onConsole; if (write != null) write(string.Format("Wemo Link Subscribe for {0} {1} Timeout {2}", UDN, SID, delay)); }
                    }
                    return;
                }
                { var write = onConsole; if (write != null) write("Wemo Link Subscribe " + UDN + " Subscribe Fail " + (ok ? status.ToString() : aControl.NoAnswerReason)); }
                int fail;
                // Any other outcome drops the SID and counts one more consecutive failure.
                lock (aDetailLock)
                {
                    aSID = string.Empty;
                    fail = ++aFail;
                }
                // A 412 answer to a renewal means the device refused that SID, so it is
                // unsubscribed and a new subscription follows after 1.
                if (ok && status == 412 && previous != string.Empty)
                {
                    Leave(previous);
                    Delay(1);
                    return;
                }
                Delay(SOLNOTECWemo.cRetrySeconds);
                // Escalates to Fail only when this attempt got no answer and at least one failure
                // came before it since the last success; Fail's rediscovery may replace the retry
                // timer with Delay(1).
                if (!ok && fail >= 2) Fail();
            }
            catch (Exception ex)
            {
                { var error = onException; if (error != null) error("Wemo Link Subscribe " + UDN, ex); }
                Delay(SOLNOTECWemo.cRetrySeconds);
            }
            finally
            {
                Monitor.Exit(aSubscribeLock);
            }
        }

        /// <summary>
        /// Forces a new subscription: the SID is cleared and unsubscribed, and aEpoch is bumped so
        /// a Subscribe already in flight discards what it gets.
        /// </summary>
        internal void Resub()
        {
            { var write = onConsole; if (write != null) write("Wemo Link Resub " + UDN); }
            string sid;
            lock (aDetailLock)
            {
                sid = aSID;
                aSID = string.Empty;
                aEpoch++;
            }
            if (sid != string.Empty) Leave(sid);
            Subscribe();
        }

        /// <summary>
        /// Keeps at most one pending Subscribe timer by disposing the previous one; once aDone is
        /// set, no new timer is made.
        /// </summary>
        private void Delay(int delay)
        {
            { var write = onConsole; if (write != null) write("Wemo Link Delay " + UDN + " " + delay); }
            lock (aDetailLock)
            {
                if (aSubscription != null) aSubscription.Dispose();
                aSubscription = aDone ? null : new SOLNOTECTimer(Subscribe, delay, false, false);
            }
        }

        /// <summary>
        /// Stops the timer and forgets the SID without sending UNSUBSCRIBE.
        /// </summary>
        internal void Cancel()
        {
            { var write = onConsole; if (write != null) write("Wemo Link Cancel " + UDN); }
            lock (aDetailLock)
            {
                if (aSubscription != null) aSubscription.Dispose();
                aSubscription = null;
                aSID = string.Empty;
            }
        }

        /// <summary>
        /// Sends UNSUBSCRIBE for the given SID under aControlLock and ignores the outcome.
        /// </summary>
        private void Leave(string pSID)
        {
            { var write = onConsole; if (write != null) write("Wemo Link Leave " + UDN + " " + pSID); }
            lock (aControlLock)
            {
                aControl.sendString("UNSUBSCRIBE", EventUrl, null, new Dictionary<string, string> { { "SID", pSID }, { "Content-Type", "text/xml; charset=\"utf-8\"" } }, "GET");
            }
        }

        private void Error(string label, Exception ex)
        {
            var write = onException;
            if (write != null) write(label, ex);
        }

        /// <summary>
        /// The UDN characters that make Key: letters and digits.
        /// </summary>
        private static bool Letter(char pChar)
        {
            return pChar < 128 && char.IsLetterOrDigit(pChar);
        }

        private static string Show(KeyValuePair<string, string> pPair)
        {
            return pPair.Key + "=" + pPair.Value;
        }

        /// <summary>
        /// Filter for Discover, so the current port is not tried twice.
        /// </summary>
        private bool Other(int pPort)
        {
            return pPort != Port;
        }
    }
}
