using System.Globalization;
using System.Runtime.Versioning;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Diagnostics;

/// <summary>
/// What Windows Firewall says about inbound traffic to this app.
///
/// The socket itself may be blocked even with the right subnet configured and a client that can
/// reach the port perfectly well: the firewall drops the inbound packet before the app ever sees
/// it, so the connection just times out. That failure produces no error in this application,
/// which makes it indistinguishable from a broken scanner.
///
/// Read through the COM "HNetCfg.FwPolicy2" interface.
/// </summary>
public static class WindowsFirewall
{
    private const int DirectionIn = 1;
    private const int ActionAllow = 1;
    private const int ProtocolTcp = 6;
    /// <summary>NET_FW_IP_PROTOCOL_ANY.</summary>
    private const int ProtocolAny = 256;

    /// <summary>
    /// Checks inbound TCP for a port and, when given, for this application's executable, against
    /// the rules that are active on the current profiles.
    /// </summary>
    public static FirewallCheck CheckInboundTcp(int port, string? applicationPath = null)
    {
        if (!OperatingSystem.IsWindows())
            return new FirewallCheck(FirewallVerdict.Unknown,
                "Firewall rules are only read on Windows.");

        // COM activation and late-bound calls can throw on an unusual setup. Any failure becomes
        // an Unknown verdict, so a diagnostic never crashes the app.
        try
        {
            return Read(port, applicationPath);
        }
        catch (Exception error)
        {
            return new FirewallCheck(FirewallVerdict.Unknown,
                $"The firewall rules could not be read ({error.Message}), so the port may still be blocked.");
        }
    }

    [SupportedOSPlatform("windows")]
    private static FirewallCheck Read(int port, string? applicationPath)
    {
        // HNetCfg is reached by COM late binding so no build needs matching interop DLL or SDK.
        var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
        if (type is null)
            return new FirewallCheck(FirewallVerdict.Unknown,
                "The Windows Firewall service is not available here.");

        dynamic policy = Activator.CreateInstance(type)!;
        int profiles = (int)policy.CurrentProfileTypes;

        // If no active profile has the firewall enabled, the rules are never read. An empty active
        // mask therefore also reports the firewall as off.
        if (AnyProfileEnabled(type, policy, profiles) is false)
            return new FirewallCheck(FirewallVerdict.Off,
                $"Windows Firewall is off for the {ProfileNames(profiles)} profile, " +
                $"so it is not blocking port {port}.");

        // Any applying rule that does not allow the traffic wins; otherwise one allowing rule is enough.
        bool anyMatched = false;
        foreach (dynamic rule in policy.Rules)
        {
            if (Applies(rule, profiles, port, applicationPath) is false) continue;
            // Any applying rule whose action is not allow returns at once, even after earlier
            // allowing rules. Rule order in the collection does not matter, because a block always
            // ends the search.
            if ((int)rule.Action != ActionAllow)
                return new FirewallCheck(FirewallVerdict.Blocked,
                    $"A firewall rule named '{rule.Name}' blocks inbound TCP {port} on the {ProfileNames(profiles)} profile. " +
                    "The scanner cannot connect until it is removed.");

            anyMatched = true;
        }

        if (anyMatched is false)
            return new FirewallCheck(FirewallVerdict.NoRule,
                $"No firewall rule allows inbound TCP {port} on the {ProfileNames(profiles)} profile, " +
                $"so the connection is refused before it reaches this app. Open it with: " +
                $"netsh advfirewall firewall add rule name=\"WB Scanner {port}\" " +
                $"dir=in action=allow protocol=TCP localport={port}");

        // A firewall rule never binds a socket by itself, so an allowing rule is permission to
        // connect, not evidence that something is listening on the port.
        return new FirewallCheck(FirewallVerdict.Allowed,
            $"A firewall rule allows inbound TCP {port} on the {ProfileNames(profiles)} profile.");
    }

    /// <summary>
    /// True for an enabled inbound rule on an active profile that covers the port over TCP,
    /// or that names the application's executable.
    /// </summary>
    private static bool Applies(dynamic rule, int activeProfiles, int port, string? applicationPath)
    {
        try
        {
            if ((bool)rule.Enabled is false || (int)rule.Direction != DirectionIn) return false;
            // Rule.Profiles is a bitmask. A rule counts if it shares any bit with the active
            // profiles, e.g. 6 (Private | Public) against active 2 gives 2.
            if (((int)rule.Profiles & activeProfiles) == 0) return false;

            int protocol = (int)rule.Protocol;
            // A rule with protocol "any" can also carry a port list. Such a rule is checked
            // against the port like a TCP rule. Any other protocol falls through to the executable
            // check.
            if (protocol is ProtocolTcp or ProtocolAny
                && PortMatches(rule.LocalPorts as string, port)
                && (string.IsNullOrEmpty(rule.ApplicationName as string)
                    || string.Equals(rule.ApplicationName as string, applicationPath,
                        StringComparison.OrdinalIgnoreCase)))
                return true;

            // Executable rules match the whole path, case-insensitively, with no normalising. A
            // relative or differently spelled path will not match, and a null path never does.
            return applicationPath is not null
                && string.Equals(rule.ApplicationName as string, applicationPath,
                    StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // An unexpected COM value for one rule skips that rule, not the whole answer.
            return false;
        }
    }

    /// <summary>
    /// True when a FirewallRule.LocalPorts value names the port: '*', a number, or a comma list
    /// of numbers and ranges. A 'Yes' token or a rule name never matches.
    /// </summary>
    public static bool PortMatches(string? localPorts, int port)
    {
        string text = (localPorts ?? string.Empty).Trim();
        if (text.Length is 0) return false;
        if (text == "*") return true;

        // Empty entries are dropped, so "80,,443" is read as 80 and 443.
        foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int dash = part.IndexOf('-');
            if (dash < 0)
            {
                // NumberStyles.None rejects signs, spaces and group separators. Tokens such as
                // "RPC" or "Yes" fail to parse and are skipped rather than thrown.
                if (int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int value) && value == port)
                    return true;
            }
            else if (int.TryParse(part[..dash], NumberStyles.None, CultureInfo.InvariantCulture, out int low)
                     && int.TryParse(part[(dash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int high)
                     && port >= low && port <= high)
            {
                return true;
            }
        }
        return false;
    }

    [SupportedOSPlatform("windows")]
    private static bool AnyProfileEnabled(Type type, object policy, int activeProfiles)
    {
        const int domain = 1, priv = 2, pub = 4;
        foreach (int profile in new[] { domain, priv, pub })
        {
            if ((activeProfiles & profile) is 0) continue;
            // FirewallEnabled is an indexed property that takes the profile bit as its argument.
            object? enabled = type.InvokeMember("FirewallEnabled",
                System.Reflection.BindingFlags.GetProperty, null, policy, [profile]);
            // The property comes back as a boxed bool. A null or non-bool result counts as not
            // enabled.
            if (enabled is true) return true;
        }
        return false;
    }

    public static string ProfileNames(int profiles)
    {
        var names = new List<string>();
        if ((profiles & 1) != 0) names.Add("Domain");
        if ((profiles & 2) != 0) names.Add("Private");
        if ((profiles & 4) != 0) names.Add("Public");
        // The "current" wording only appears when the mask holds none of the three known bits.
        return names.Count is 0 ? "current" : string.Join(" / ", names);
    }
}
