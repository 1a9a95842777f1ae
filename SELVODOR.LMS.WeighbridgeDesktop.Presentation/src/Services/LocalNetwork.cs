using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.Services;

/// <summary>
/// The addresses this computer actually holds, read from its active network interfaces and cached
/// briefly, so settings can tell whether a bind address or host names this computer.
/// </summary>
public static class LocalNetwork
{
    /// <summary>
    /// Checks made within two seconds share one enumeration. An address that is added or removed
    /// shows up after at most that long.
    /// </summary>
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(2);
    private static readonly object CacheGate = new();
    private static HashSet<IPAddress> _addresses = new();
    /// <summary>
    /// MinValue guarantees that the first call enumerates.
    /// </summary>
    private static DateTime _readAtUtc = DateTime.MinValue;

    private static HashSet<IPAddress> Addresses()
    {
        lock (CacheGate)
        {
            if (DateTime.UtcNow - _readAtUtc > CacheFor)
            {
                // A fresh set is swapped in rather than the old one refilled, so a set already
                // returned is never changed under its reader.
                _addresses = Enumerate();
                _readAtUtc = DateTime.UtcNow;
            }
            return _addresses;
        }
    }

    /// <summary>The IPv4 addresses this computer holds, sorted — the list a settings screen shows the administrator.</summary>
    public static IReadOnlyList<string> OwnAddresses() =>
        [.. Addresses().Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
            .Select(ip => ip.ToString()).Order(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// Whether this bind address accepts from every address the computer holds. An empty or unreadable
    /// value binds to all addresses anyway.
    /// </summary>
    public static bool IsWildcardBind(string? bindIp)
    {
        var text = (bindIp ?? string.Empty).Trim();
        // Text that does not parse as an address is treated as a wildcard, the same as empty text.
        return text.Length == 0 || !IPAddress.TryParse(text, out var ip) || IsWildcard(ip);
    }

    /// <summary>All IPv4 or all IPv6 — accepts from every address the computer holds.</summary>
    public static bool IsWildcard(IPAddress ip) => ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any);

    /// <summary>
    /// Whether a bind address names something this computer can actually listen on: a wildcard, a
    /// loopback address, or any address the computer holds.
    /// </summary>
    public static bool IsBindable(IPAddress ip) => IsWildcard(ip) || IPAddress.IsLoopback(ip) || Addresses().Contains(ip);

    /// <summary>
    /// Whether an address, entered as text, names THIS computer — empty, "localhost", its loopback, a
    /// wildcard, or an address it actually holds.
    /// </summary>
    public static bool IsThisMachine(string? host)
    {
        var text = (host ?? string.Empty).Trim();
        if (text.Length == 0) return true;
        if (text.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        // Only "localhost" is recognised as a name. Any other host name is not resolved and
        // returns false.
        return IPAddress.TryParse(text, out var ip)
            && (IPAddress.IsLoopback(ip) || IsWildcard(ip) || Addresses().Contains(ip));
    }

    private static HashSet<IPAddress> Enumerate()
    {
        var found = new HashSet<IPAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are not up are skipped, so the address of a disconnected adapter
                // does not count as held.
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    var family = unicast.Address.AddressFamily;
                    if (family is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
                        found.Add(unicast.Address);
                }
            }
        }
        catch
        {
            // A host that cannot be enumerated is treated as holding only what was readable.
        }
        // If enumeration fails partway, the addresses read before the failure are kept.
        return found;
    }
}
