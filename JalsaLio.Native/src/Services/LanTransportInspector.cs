/*
 * Lists the machine's network adapters, keeps their usable IPv4 addresses, and sorts each adapter
 * into Wi-Fi, Ethernet or other. It then turns the counts into status text.
 * InspectActiveInterfaces returns both the address list and a LanTransportSummary. ResolveForState
 * builds a summary for a stored ServerState when none was counted. The Format methods map a
 * running flag, an address count and a summary to wording for different UI spots. Adapters whose
 * name or description contains a virtual or VPN marker always count as other, whatever type they
 * report.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using JalsaLio.Native.Models;

namespace JalsaLio.Native.Services;

public sealed record LanTransportSummary(
    LanTransportKind Kind,
    int WifiCount,
    int EthernetCount,
    int OtherCount)
{
    /// <summary>
    /// Counts adapters across all three buckets. ResolveForState treats a total of zero as no
    /// usable summary.
    /// </summary>
    public int TotalCount => WifiCount + EthernetCount + OtherCount;
}

/// <summary>
/// Classifies active NICs into Wi-Fi / Ethernet / other for status text.
/// </summary>
internal static class LanTransportInspector
{
    /// <summary>
    /// These markers are matched as substrings of the lowercased "name description" text, so each
    /// entry must be lowercase. A single hit moves an adapter to the other bucket. For example,
    /// "vEthernet (WSL)" counts as other even though its type reads Ethernet.
    /// </summary>
    private static readonly string[] VirtualAdapterMarkers =
    [
        "vethernet",
        "hyper-v",
        "wsl",
        "docker",
        "virtualbox",
        "vmware",
        "loopback",
        "teredo",
        "wintun",
        "zerotier",
        "tailscale",
        "nordlynx",
        "wireguard",
        "tap-windows",
        "openvpn",
    ];

    /// <summary>
    /// Returns every Wi-Fi and Ethernet address ahead of the other ones, each address once, in
    /// adapter enumeration order. The summary counts adapters, not addresses, so a NIC with two
    /// IPv4 addresses adds one to its bucket.
    /// </summary>
    public static (IReadOnlyList<string> Addresses, LanTransportSummary Summary) InspectActiveInterfaces()
    {
        var primaryAddresses = new List<string>();
        var otherAddresses = new List<string>();
        var seenPrimary = new HashSet<string>(StringComparer.Ordinal);
        var seenOther = new HashSet<string>(StringComparer.Ordinal);

        var wifiCount = 0;
        var ethernetCount = 0;
        var otherCount = 0;

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
            {
                continue;
            }

            // PPP, loopback and tunnel adapters are dropped entirely and are not counted even as
            // other.
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            // Keeps IPv4 addresses only and excludes loopback and 169.254.x.x link-local
            // addresses. An adapter with only a self-assigned address is therefore skipped below
            // and not counted.
            var addresses = nic.GetIPProperties().UnicastAddresses
                .Where(address =>
                    address.Address.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.IsLoopback(address.Address)
                    && !address.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                .Select(address => address.Address.ToString())
                .Distinct(StringComparer.Ordinal)
                .ToList();

            if (addresses.Count == 0)
            {
                continue;
            }

            var isVirtualOrOverlay = IsVirtualOrOverlayAdapter(nic);

            // Wi-Fi is tested before Ethernet, and the continue after each bucket ensures an
            // adapter is counted only once.
            if (!isVirtualOrOverlay && nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
            {
                wifiCount++;
                AddUnique(primaryAddresses, seenPrimary, addresses);
                continue;
            }

            if (!isVirtualOrOverlay && IsEthernetAdapter(nic.NetworkInterfaceType))
            {
                ethernetCount++;
                AddUnique(primaryAddresses, seenPrimary, addresses);
                continue;
            }

            // Every adapter that is up and has an address but fits neither bucket lands here,
            // including virtual adapters that report a Wi-Fi or Ethernet type.
            otherCount++;
            AddUnique(otherAddresses, seenOther, addresses);
        }

        // A fresh seen set is needed because the same address can sit on both a primary and an
        // other adapter. The primary copy keeps its earlier position.
        var combined = new List<string>(primaryAddresses.Count + otherAddresses.Count);
        var combinedSeen = new HashSet<string>(StringComparer.Ordinal);
        AddUnique(combined, combinedSeen, primaryAddresses);
        AddUnique(combined, combinedSeen, otherAddresses);

        var kind = ResolveKind(wifiCount, ethernetCount, otherCount);
        return (combined, new LanTransportSummary(kind, wifiCount, ethernetCount, otherCount));
    }

    /// <summary>
    /// No addresses always gives None, whatever summary is stored. With addresses, a stored summary
    /// that counted any adapter is used as is. If the summary is null or all zeros, every address
    /// is reported as other with kind UnknownLocal.
    /// </summary>
    public static LanTransportSummary ResolveForState(ServerState state)
    {
        if (state.Addresses.Count == 0)
        {
            return new LanTransportSummary(LanTransportKind.None, 0, 0, 0);
        }

        if (state.NetworkSummary is { TotalCount: > 0 } summary)
        {
            return summary;
        }

        return new LanTransportSummary(LanTransportKind.UnknownLocal, 0, 0, state.Addresses.Count);
    }

    /// <summary>
    /// Wi-Fi and Ethernet together outrank either alone, and other adapters matter only when
    /// neither is present. For example, (0, 0, 2) gives UnknownLocal and (1, 0, 3) gives Wifi.
    /// </summary>
    public static LanTransportKind ResolveKind(int wifiCount, int ethernetCount, int otherCount)
    {
        if (wifiCount > 0 && ethernetCount > 0)
        {
            return LanTransportKind.WifiAndEthernet;
        }

        if (wifiCount > 0)
        {
            return LanTransportKind.Wifi;
        }

        if (ethernetCount > 0)
        {
            return LanTransportKind.Ethernet;
        }

        return otherCount > 0 ? LanTransportKind.UnknownLocal : LanTransportKind.None;
    }

    /// <summary>
    /// The address count plays no part here; UnknownLocal, and any other unlisted kind, falls to
    /// the default label.
    /// </summary>
    public static string FormatTopBarLabel(bool running, LanTransportSummary summary)
    {
        if (!running)
        {
            return "Offline";
        }

        return summary.Kind switch
        {
            LanTransportKind.None => "No network",
            LanTransportKind.WifiAndEthernet => "Wi-Fi + LAN",
            LanTransportKind.Wifi => "Wi-Fi",
            LanTransportKind.Ethernet => "Ethernet LAN",
            _ => "Local LAN",
        };
    }

    /// <summary>
    /// The no-network check runs before the running check, so a stopped receiver with no address
    /// reports no network rather than paused.
    /// </summary>
    public static string FormatReceiverNetworkStatus(bool running, int addressCount, LanTransportSummary summary)
    {
        if (addressCount <= 0 || summary.Kind == LanTransportKind.None)
        {
            return "No active local network detected";
        }

        // 3 addresses give " (3 networks)". The count is of addresses, not adapters, and the
        // suffix appears only in the ready wording.
        var countSuffix = addressCount > 1 ? $" ({addressCount} networks)" : "";

        if (!running)
        {
            return summary.Kind switch
            {
                LanTransportKind.WifiAndEthernet => "Wi-Fi & LAN paused",
                LanTransportKind.Wifi => "Wi-Fi paused",
                LanTransportKind.Ethernet => "Ethernet LAN paused",
                _ => "Local LAN paused",
            };
        }

        return summary.Kind switch
        {
            LanTransportKind.WifiAndEthernet => "Wi-Fi & LAN ready" + countSuffix,
            LanTransportKind.Wifi => "Wi-Fi ready" + countSuffix,
            LanTransportKind.Ethernet => "Ethernet LAN ready" + countSuffix,
            _ => "Local LAN ready" + countSuffix,
        };
    }

    /// <summary>
    /// Uses the same order as FormatReceiverNetworkStatus: a missing network wins over offline. No
    /// count suffix is added.
    /// </summary>
    public static string FormatPrimaryLinkBadge(bool running, int addressCount, LanTransportSummary summary)
    {
        if (addressCount <= 0 || summary.Kind == LanTransportKind.None)
        {
            return "No local network";
        }

        if (!running)
        {
            return "Receiver offline";
        }

        return summary.Kind switch
        {
            LanTransportKind.WifiAndEthernet => "Wi-Fi & LAN ready",
            LanTransportKind.Wifi => "Wi-Fi ready",
            LanTransportKind.Ethernet => "Ethernet LAN ready",
            _ => "Local LAN ready",
        };
    }

    /// <summary>
    /// The order here is reversed: offline is reported first, even when no network exists.
    /// </summary>
    public static string FormatDashboardSummary(bool running, int addressCount, LanTransportSummary summary)
    {
        if (!running)
        {
            return "Receiver is offline · start it to accept captures";
        }

        if (addressCount <= 0 || summary.Kind == LanTransportKind.None)
        {
            return "Receiver listening · no active local network detected";
        }

        var interfaceSuffix = addressCount > 1 ? $" ({addressCount} interfaces)" : "";

        // The default branch replaces the suffix with a pluralized count: 1 gives "interface" and
        // 2 gives "interfaces".
        return summary.Kind switch
        {
            LanTransportKind.WifiAndEthernet => "Receiver listening via Wi-Fi & Ethernet LAN" + interfaceSuffix,
            LanTransportKind.Wifi => "Receiver listening via Wi-Fi" + interfaceSuffix,
            LanTransportKind.Ethernet => "Receiver listening via Ethernet LAN" + interfaceSuffix,
            _ => $"Receiver listening on {addressCount} local interface{(addressCount == 1 ? "" : "s")}",
        };
    }

    /// <summary>
    /// Takes no running flag and only describes the network. For example, Wi-Fi with 2 addresses
    /// gives "Wi-Fi (2 local interface(s) active)".
    /// </summary>
    public static string FormatSupportNetworkLine(int addressCount, LanTransportSummary summary)
    {
        if (addressCount <= 0 || summary.Kind == LanTransportKind.None)
        {
            return "No active local network interfaces";
        }

        var countLabel = $"{addressCount} local interface(s) active";
        return summary.Kind switch
        {
            LanTransportKind.WifiAndEthernet => $"Wi-Fi & Ethernet LAN ({countLabel})",
            LanTransportKind.Wifi => $"Wi-Fi ({countLabel})",
            LanTransportKind.Ethernet => $"Ethernet LAN ({countLabel})",
            _ => countLabel,
        };
    }

    /// <summary>
    /// Uses only the kind, so None and any unlisted kind both give the no-network message.
    /// </summary>
    public static string FormatStartupActivityMessage(LanTransportSummary summary)
    {
        return summary.Kind switch
        {
            LanTransportKind.WifiAndEthernet => "Receiver listening via Wi-Fi and Ethernet LAN",
            LanTransportKind.Wifi => "Receiver listening via Wi-Fi",
            LanTransportKind.Ethernet => "Receiver listening via Ethernet LAN",
            LanTransportKind.UnknownLocal => "Receiver listening on local network",
            _ => "Receiver listening (no active local network detected)",
        };
    }

    /// <summary>
    /// Takes plain strings, so the marker test does not need a live NetworkInterface. Matching is
    /// ordinal after lowercasing: ("Ethernet 2", "TAP-Windows Adapter V9") matches "tap-windows".
    /// </summary>
    internal static bool IsVirtualOrOverlayAdapter(string name, string description)
    {
        var combined = $"{name} {description}".ToLowerInvariant();
        foreach (var marker in VirtualAdapterMarkers)
        {
            if (combined.Contains(marker, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsVirtualOrOverlayAdapter(NetworkInterface nic)
    {
        return IsVirtualOrOverlayAdapter(nic.Name, nic.Description);
    }

    private static bool IsEthernetAdapter(NetworkInterfaceType type)
    {
        return type is NetworkInterfaceType.Ethernet
            or NetworkInterfaceType.Ethernet3Megabit
            or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.FastEthernetFx
            or NetworkInterfaceType.GigabitEthernet;
    }

    /// <summary>
    /// Appends each value not yet in seen, keeping first-seen order. The result stays
    /// duplicate-free only while target and seen hold the same entries.
    /// </summary>
    private static void AddUnique(List<string> target, HashSet<string> seen, IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            if (seen.Add(value))
            {
                target.Add(value);
            }
        }
    }
}
