using System;
using System.Net;
using System.Net.Sockets;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECUdp
    {
        /// <summary>
        /// The local IPv4 address that reaches host, "" when there is none. Connecting a UDP
        /// socket only chooses the route; nothing is sent.
        /// </summary>
        public static string localAddressFor(string host, Action<string> console, Action<string, Exception> exception)
        {
            try
            {
                using (var ldSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    ldSocket.Connect(IPAddress.Parse(host), 1900);

                    return ((IPEndPoint)ldSocket.LocalEndPoint).Address.ToString();
                }
            }
            catch (Exception e)
            {
                console?.Invoke($"SOLNOTECUdp.localAddressFor {host}: {e.Message}");
                exception?.Invoke("SOLNOTECUdp.localAddressFor " + host, e);
                return string.Empty;
            }
        }
    }
}
