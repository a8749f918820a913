/*
 * Takes a snapshot of the network interfaces that are up, are neither loopback nor tunnel, and
 * carry at least one IPv4 unicast address. Each interface becomes a NetworkInterfaceInfo holding
 * its IPv4 addresses, first IPv4 gateway, IPv4 DNS servers, MAC, speed and DHCP state. The
 * interface is flagged as virtual when its name or description contains one of the marker strings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PiperAgent.Contract;

namespace PiperAgent.Collectors;

/// <summary>Interfacce di rete attive con indirizzi, gateway, DNS, velocità. Gateway/DHCP letti via System.Net.NetworkInformation (niente PS).</summary>
internal static class NetworkCollector
{
    /// <summary>Marcatori di interfacce virtuali.</summary>
    private static readonly string[] VirtualMarkers =
    {
        "hyper-v", "vmware", "virtualbox", "vethernet", "tailscale", "wireguard", "tap-windows",
        "vpn", "loopback", "bluetooth", "wan miniport", "docker", "wsl", "zerotier", "npcap", "fortinet", "sonicwall", "cisco anyconnect",
    };

    public static List<NetworkInterfaceInfo> Collect()
    {
        var result = new List<NetworkInterfaceInfo>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            var props = nic.GetIPProperties();
            // Only IPv4 is kept, so an interface with only IPv6 addresses is dropped by the next
            // check.
            var ips = props.UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString()).ToList();
            if (ips.Count == 0) continue;
            // Name and description are joined so that a marker found in either one flags the
            // interface, e.g. "vEthernet (WSL)" matches "vethernet" and "wsl".
            var name = (nic.Name + " " + nic.Description).ToLowerInvariant();
            bool? dhcp = null;
            // GetIPv4Properties throws when IPv4 is not available on the interface. Dhcp then
            // stays null instead of failing the collection.
            try { dhcp = props.GetIPv4Properties().IsDhcpEnabled; } catch { }
            result.Add(new NetworkInterfaceInfo
            {
                Name = nic.Name,
                Description = nic.Description,
                Type = nic.NetworkInterfaceType switch
                {
                    NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet => "Ethernet",
                    NetworkInterfaceType.Wireless80211 => "Wi-Fi",
                    _ => System.Enum.IsDefined(nic.NetworkInterfaceType) ? nic.NetworkInterfaceType.ToString() : "Altro",
                },
                Mac = string.Join("-", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))) is { Length: > 0 } mac ? mac : null,
                Ipv4 = ips,
                Gateway = props.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString(),
                Dns = props.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToList(),
                SpeedMbps = nic.Speed > 0 ? nic.Speed / 1_000_000 : null,
                Virtual = VirtualMarkers.Any(name.Contains),
                Dhcp = dhcp,
            });
        }
        return result;
    }
}
