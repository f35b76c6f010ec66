/*
 * Enumerates the kinds of local-network transport, including a combined Wi-Fi and Ethernet value.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using JalsaLio.Native.Services.Interfaces;

namespace JalsaLio.Native.Services
{
    public enum LanTransportKind
    {
        None,
        UnknownLocal,
        Wifi,
        Ethernet,
        WifiAndEthernet
    }
}
