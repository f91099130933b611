/*
 * Finds UPnP devices by SSDP using one UDP socket bound to an ephemeral port. Search sends a
 * single M-SEARCH to the multicast group and to port 1900 of each known address. It then reads
 * replies on the same socket until the given seconds run out, blocking its caller meanwhile.
 * Replies are keyed by their LOCATION header, so a device that answers several sends is counted
 * once. groupAddress reads the environment on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// SSDP search. The group address comes from the SSDP_ADDRESS setting (address, or
    /// address:port), and is the standard 239.255.255.250:1900 only when it is not set.
    /// </summary>
    public class SOLNOTECSsdp : IDisposable
    {
        public const string cGroup = "239.255.255.250:1900";
        public const int cPort = 1900;

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly UdpClient apClient = new UdpClient(new IPEndPoint(IPAddress.Any, 0));

        public static IPEndPoint groupAddress()
        {
            var lsSetting = Environment.GetEnvironmentVariable("SSDP_ADDRESS");
            // A setting with no port parses with port 0, which is then replaced by 1900. A
            // malformed setting throws; Search reports that and sends only to the known addresses.
            var ldGroup = IPEndPoint.Parse(string.IsNullOrWhiteSpace(lsSetting) ? cGroup : lsSetting.Trim());

            if (ldGroup.Port == 0)
                ldGroup.Port = cPort;

            return ldGroup;
        }

        /// <summary>
        /// Sends an M-SEARCH for target to the group and to each known address, and gathers the
        /// replies for seconds: one item per LOCATION.
        /// </summary>
        public List<SOLNOTECSsdpDevice> Search(string target, int seconds, IEnumerable<string> known)
        {
            onConsole?.Invoke($"SOLNOTECSsdp.Search ({target}, {seconds})");

            var llFound = new Dictionary<string, SOLNOTECSsdpDevice>();
            // The HOST header always names the standard group, even when SSDP_ADDRESS points
            // elsewhere. MX is at least 1, so seconds 0 still sends MX: 1.
            var laQuery = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\n" +
                                                  $"MX: {Math.Max(1, seconds)}\r\nST: {target}\r\n\r\n");

            var llTargets = new List<IPEndPoint>();

            try
            {
                llTargets.Add(groupAddress());
            }
            catch (Exception e)
            { onException?.Invoke("SOLNOTECSsdp.Search: SSDP_ADDRESS", e); }

            // Known entries that are not IP literals, such as host names, are skipped without a
            // message.
            foreach (var leHost in known ?? new string[] { })
                if (IPAddress.TryParse(leHost, out var llAddress))
                    llTargets.Add(new IPEndPoint(llAddress, cPort));

            foreach (var leTarget in llTargets)
            {
                try
                {
                    // Each target gets one datagram and is not resent; a failed send is logged and
                    // the other targets are still tried.
                    apClient.Send(laQuery, laQuery.Length, leTarget);
                }
                catch (Exception e)
                { onConsole?.Invoke($"SOLNOTECSsdp.Search: send to {leTarget} failed, {e.Message}"); }
            }

            // With seconds 0 or less the loop never runs, and the result is empty even if replies
            // arrive.
            var ldEnd = DateTime.UtcNow.AddSeconds(seconds);

            while (DateTime.UtcNow < ldEnd)
            {
                try
                {
                    // The timeout is the time left and at least 1 ms, because a ReceiveTimeout of
                    // 0 would block with no limit. The first timeout ends the gathering.
                    apClient.Client.ReceiveTimeout = Math.Max(1, (int)(ldEnd - DateTime.UtcNow).TotalMilliseconds);

                    var ldFrom = new IPEndPoint(IPAddress.Any, 0);
                    var lsReply = Encoding.ASCII.GetString(apClient.Receive(ref ldFrom));
                    // A reply with no LOCATION is logged but not kept.
                    var lsLocation = aoHeader(lsReply, "LOCATION");

                    onConsole?.Invoke($"SOLNOTECSsdp.Search: reply from {ldFrom}: {lsLocation}");

                    // The first reply for a location is kept. isWemo is set when the word checked
                    // below appears anywhere in the reply text, in any case, not only in a
                    // particular header.
                    if (lsLocation != string.Empty && !llFound.ContainsKey(lsLocation))
                        llFound[lsLocation] = new SOLNOTECSsdpDevice
                        {
                            Location = lsLocation,
                            isWemo   = lsReply.IndexOf("Belkin", StringComparison.OrdinalIgnoreCase) >= 0,
                        };
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
                { break; }
                catch (SocketException e)
                { onConsole?.Invoke($"SOLNOTECSsdp.Search: {e.Message}"); }
            }

            return llFound.Values.ToList();
        }
        private static string aoHeader(string reply, string name)
        {
            foreach (var leLine in reply.Split("\r\n"))
            {
                var liColon = leLine.IndexOf(':');

                if (liColon > 0 && leLine.Substring(0, liColon).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                    return leLine.Substring(liColon + 1).Trim();
            }

            return string.Empty;
        }
        public void Dispose()
        {
            apClient.Dispose();
        }
    }
}
