// A stand-in for a Belkin Wemo unit, for runs and tests on loopback addresses: no real unit can be
// had here. It serves setup.xml, the basicevent SOAP actions GetBinaryState and SetBinaryState,
// SUBSCRIBE and UNSUBSCRIBE with NOTIFY events to each callback, and answers SSDP searches on UDP
// port 1900 of its address. Press flips its state as the unit's own button would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace WemoUnitStub
{
    public class WemoUnit : IDisposable
    {
        public const string cTarget = "urn:Belkin:service:basicevent:1";
        public const string cControl = "/upnp/control/basicevent1";
        public const string cEvent = "/upnp/event/basicevent1";

        public string Address { get; }
        public int Port { get; }
        public string Kind { get; }
        public string UDN { get; }
        public string Name { get; }
        public int BinaryState { get { lock (aoState) return anState; } }
        public int Brightness { get { lock (aoState) return anBrightness; } }
        /// <summary>
        /// What the unit was asked, one line a request, and each event it sent, oldest first.
        /// </summary>
        public string[] Received { get { lock (aoState) return apReceived.ToArray(); } }

        private readonly bool abSsdp;
        private readonly object aoState = new object();
        private readonly List<string> apReceived = new List<string>();
        private readonly Dictionary<string, string> apCallbacks = new Dictionary<string, string>(); // SID -> callback URL
        private readonly HttpClient apNotifier = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        private Task apNotifying = Task.CompletedTask;
        private int anState;
        private int anBrightness = 100;
        private HttpListener apHttp;
        private UdpClient apSsdp;

        /// <summary>
        /// kind is the UDN's prefix word (Socket, Insight, OutdoorPlug, Lightswitch, Dimmer,
        /// Dimmer_V2); with ssdp false the unit answers no search.
        /// </summary>
        public WemoUnit(string address, int port, string kind, string serial, string name, bool ssdp = true)
        {
            Address = address;
            Port    = port;
            Kind    = kind;
            UDN     = $"uuid:{kind}-1_0-{serial}";
            Name    = name;
            abSsdp  = ssdp;
        }

        private bool isDimmer { get { return Kind.StartsWith("Dimmer", StringComparison.OrdinalIgnoreCase); } }

        public void Start()
        {
            apHttp = new HttpListener();
            apHttp.Prefixes.Add($"http://{Address}:{Port}/");
            apHttp.Start();
            new Thread(aoServe) { IsBackground = true }.Start(apHttp);

            if (!abSsdp) return;

            apSsdp = new UdpClient(new IPEndPoint(IPAddress.Parse(Address), 1900));
            new Thread(aoAnswer) { IsBackground = true }.Start(apSsdp);
        }
        /// <summary>
        /// The unit stops answering; its subscriptions are kept for a later Start.
        /// </summary>
        public void Stop()
        {
            apHttp?.Close();
            apSsdp?.Dispose();
            apHttp = null;
            apSsdp = null;
        }
        public void Dispose()
        {
            Stop();
        }
        public void Press()
        {
            lock (aoState)
            {
                apReceived.Add("press");
                anState = anState == 0 ? 1 : 0;
            }
            aoNotifyAll();
        }

        private void aoServe(object listener)
        {
            var ldListener = (HttpListener)listener;

            while (ldListener.IsListening)
            {
                HttpListenerContext ldContext;

                try { ldContext = ldListener.GetContext(); }
                catch (Exception) { return; }

                try
                {
                    try { aoHandle(ldContext.Request, ldContext.Response); }
                    catch (Exception e) { Console.Error.WriteLine("WemoUnit: " + e.Message); ldContext.Response.StatusCode = 500; }
                    finally { ldContext.Response.Close(); }
                }
                catch (Exception) { } // stopped, or the caller has gone
            }
        }
        private void aoHandle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string lsBody;

            using (var ldReader = new StreamReader(request.InputStream))
                lsBody = ldReader.ReadToEnd();

            var lsPath = request.Url.AbsolutePath;

            if (request.HttpMethod == "GET" && lsPath == "/setup.xml")
            {
                lock (aoState) apReceived.Add("setup");
                aoWrite(response, 200, aoSetup());
            }
            else if (request.HttpMethod == "POST" && lsPath == cControl)
                aoSoap(request.Headers["SOAPACTION"] ?? string.Empty, lsBody, response);
            else if (request.HttpMethod == "SUBSCRIBE" && lsPath == cEvent)
                aoSubscribe(request, response);
            else if (request.HttpMethod == "UNSUBSCRIBE" && lsPath == cEvent)
            {
                var lsSID = request.Headers["SID"] ?? string.Empty;
                lock (aoState)
                {
                    apReceived.Add("UNSUBSCRIBE " + lsSID);
                    response.StatusCode = apCallbacks.Remove(lsSID) ? 200 : 412;
                }
            }
            else
                response.StatusCode = 404;
        }
        private string aoSetup()
        {
            return "<?xml version=\"1.0\"?><root xmlns=\"urn:Belkin:device-1-0\"><device>" +
                   $"<deviceType>urn:Belkin:device:{Kind}:1</deviceType><friendlyName>{SecurityElement.Escape(Name)}</friendlyName>" +
                   $"<manufacturer>Belkin International Inc.</manufacturer><modelName>{Kind}</modelName>" +
                   $"<UDN>{UDN}</UDN><serialNumber>{UDN.Substring(UDN.LastIndexOf('-') + 1)}</serialNumber>" +
                   $"<macAddress>{aoMac()}</macAddress><firmwareVersion>WeMo_WW_2.00.11532.PVT-OWRT-{Kind}</firmwareVersion>" +
                   "<serviceList><service><serviceType>urn:Belkin:service:basicevent:1</serviceType><serviceId>urn:Belkin:serviceId:basicevent1</serviceId>" +
                   $"<controlURL>{cControl}</controlURL><eventSubURL>{cEvent}</eventSubURL><SCPDURL>/eventservice.xml</SCPDURL></service></serviceList>" +
                   "</device></root>";
        }
        /// <summary>
        /// A MAC made from the address, so that each unit has its own.
        /// </summary>
        private string aoMac()
        {
            // The MAC is a fixed prefix followed by the address bytes after the first two, whereas
            // a real unit reports its own hardware MAC.
            return "94103E00" + string.Concat(IPAddress.Parse(Address).GetAddressBytes().Skip(2).Select(b => b.ToString("X2")));
        }
        private void aoSoap(string action, string body, HttpListenerResponse response)
        {
            var lsAction = action.Trim('"');
            lsAction = lsAction.Substring(lsAction.IndexOf('#') + 1);

            var llValues = new Dictionary<string, string>();
            var ldDoc = new XmlDocument { XmlResolver = null };
            ldDoc.LoadXml(body);
            foreach (XmlNode leNode in ldDoc.GetElementsByTagName("*"))
                if (leNode.LocalName == lsAction)
                    foreach (XmlNode leItem in leNode.ChildNodes)
                        llValues[leItem.LocalName] = leItem.InnerText;

            var lbChanged = false;

            lock (aoState)
            {
                apReceived.Add((lsAction + " " + string.Join(" ", llValues.Select(e => e.Key + "=" + e.Value))).Trim());

                if (lsAction == "SetBinaryState")
                {
                    var liOld = anState * 1000 + anBrightness;

                    if (llValues.TryGetValue("BinaryState", out var lsState) && int.TryParse(lsState, out var liState))
                        anState = liState == 0 ? 0 : 1;
                    if (isDimmer && llValues.TryGetValue("brightness", out var lsLevel) && int.TryParse(lsLevel, out var liLevel) && liLevel > 0)
                        anBrightness = Math.Min(100, liLevel);

                    lbChanged = liOld != anState * 1000 + anBrightness;
                }
                else if (lsAction != "GetBinaryState")
                {
                    // Any action other than SetBinaryState and GetBinaryState gets a SOAP fault in
                    // this stub, whereas a real unit answers further basicevent actions.
                    aoWrite(response, 500, "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault>" +
                                           "<faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring></s:Fault></s:Body></s:Envelope>");
                    return;
                }
            }

            aoWrite(response, 200, "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" +
                                   $"<u:{lsAction}Response xmlns:u=\"{cTarget}\">{aoValues(false)}</u:{lsAction}Response></s:Body></s:Envelope>");

            if (lbChanged)
                aoNotifyAll();
        }
        /// <summary>
        /// BinaryState, and brightness on a dimmer; an Insight unit reports its state as
        /// state|since|... in events.
        /// </summary>
        private string aoValues(bool events)
        {
            lock (aoState)
            {
                // An Insight event carries fixed values after the state field, whereas a real
                // Insight unit reports its own readings in those fields.
                var lsState = events && Kind.Equals("Insight", StringComparison.OrdinalIgnoreCase) ? $"{(anState == 0 ? 0 : 8)}|1700000000|0|0|0|0|0|0|0|0" : anState.ToString();
                var lsText = $"<BinaryState>{lsState}</BinaryState>";

                return isDimmer ? lsText + $"<brightness>{anBrightness}</brightness>" : lsText;
            }
        }
        private void aoSubscribe(HttpListenerRequest request, HttpListenerResponse response)
        {
            var lsSID = request.Headers["SID"];
            var lsCallback = (request.Headers["CALLBACK"] ?? string.Empty).Trim('<', '>');
            string lsNew = null;

            lock (aoState)
            {
                if (!string.IsNullOrEmpty(lsSID))
                {
                    var lbKnown = apCallbacks.ContainsKey(lsSID);
                    apReceived.Add((lbKnown ? "SUBSCRIBE renew " : "SUBSCRIBE 412 ") + lsSID);
                    response.StatusCode = lbKnown ? 200 : 412;
                    if (lbKnown) response.AddHeader("SID", lsSID);
                }
                else if (lsCallback != string.Empty && request.Headers["NT"] == "upnp:event")
                {
                    lsNew = "uuid:" + Guid.NewGuid();
                    apCallbacks[lsNew] = lsCallback;
                    apReceived.Add("SUBSCRIBE " + lsCallback);
                    response.AddHeader("SID", lsNew);
                }
                else
                {
                    apReceived.Add("SUBSCRIBE bad");
                    response.StatusCode = 412;
                }
            }

            if (response.StatusCode == 200)
                response.AddHeader("TIMEOUT", "Second-300");

            // The first event of a new subscription tells the subscriber the present state.
            if (lsNew != null)
                aoNotify(lsNew, lsCallback);
        }
        private void aoNotifyAll()
        {
            lock (aoState)
                foreach (var leSubscription in apCallbacks.ToList())
                    aoNotify(leSubscription.Key, leSubscription.Value);
        }
        /// <summary>
        /// Events are sent one after another, in the order they were made, and no thread waits
        /// for the answer.
        /// </summary>
        private void aoNotify(string sid, string callback)
        {
            var lsBody = "<?xml version=\"1.0\"?><e:propertyset xmlns:e=\"urn:schemas-upnp-org:event-1-0\"><e:property>" + aoValues(true) + "</e:property></e:propertyset>";

            lock (aoState)
                apNotifying = apNotifying.ContinueWith(async _ =>
                {
                    try
                    {
                        var ldRequest = new HttpRequestMessage(new HttpMethod("NOTIFY"), callback) { Content = new StringContent(lsBody, Encoding.UTF8, "text/xml") };
                        ldRequest.Headers.TryAddWithoutValidation("NT", "upnp:event");
                        ldRequest.Headers.TryAddWithoutValidation("NTS", "upnp:propchange");
                        ldRequest.Headers.TryAddWithoutValidation("SID", sid);
                        (await apNotifier.SendAsync(ldRequest)).Dispose();
                        lock (aoState) apReceived.Add("NOTIFY " + callback);
                    }
                    catch (Exception e)
                    { Console.Error.WriteLine($"WemoUnit: NOTIFY {callback}: {e.Message}"); }
                }).Unwrap();
        }
        private static void aoWrite(HttpListenerResponse response, int status, string text)
        {
            var laBody = Encoding.UTF8.GetBytes(text);

            response.StatusCode = status;
            response.ContentType = "text/xml; charset=\"utf-8\"";
            response.OutputStream.Write(laBody, 0, laBody.Length);
        }
        private void aoAnswer(object client)
        {
            var ldClient = (UdpClient)client;

            while (true)
            {
                IPEndPoint ldFrom = null;
                string lsQuery;

                try { lsQuery = Encoding.ASCII.GetString(ldClient.Receive(ref ldFrom)); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { if (ldClient.Client == null) return; continue; }

                if (!lsQuery.StartsWith("M-SEARCH", StringComparison.OrdinalIgnoreCase) ||
                    !(lsQuery.Contains("ST: " + cTarget) || lsQuery.Contains("ST: ssdp:all")))
                    continue;

                var laReply = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=86400\r\nEXT:\r\nLOCATION: http://{Address}:{Port}/setup.xml\r\n" +
                                                      $"SERVER: Unspecified, UPnP/1.0, Unspecified\r\nST: {cTarget}\r\nUSN: {UDN}::{cTarget}\r\n\r\n");
                try { ldClient.Send(laReply, laReply.Length, ldFrom); }
                catch (Exception) { return; }
            }
        }
    }
}
