/*
 * Builds the config that a WireGuard or OpenVPN tunnel is started with from the profile's own
 * file and the chosen routing: Original keeps the file as it is, Full sends all traffic through the
 * tunnel and Split only the listed networks. Except reaches here as Full, because its bypass
 * routes are added outside the tunnel. WireGuardTrafficParser reads the tunnel's byte counters.
 */
using System.Text.RegularExpressions;

namespace VpnDesk;

internal static class ProfileConfigs
{
    /// <summary>
    /// Every AllowedIPs line of every peer is replaced, so no peer keeps routes of its own.
    /// </summary>
    public static string WireGuard(string source, Options options)
    {
        var text = File.ReadAllText(source);
        return options.Mode switch
        {
            Routing.Full => AllowedIps(text, "0.0.0.0/0, ::/0"),
            Routing.Split => AllowedIps(text, string.Join(", ", options.Routes)),
            _ => text
        };
    }

    /// <summary>
    /// The lines are appended, so they come after anything in the file. route-nopull drops the
    /// routes that the server pushes, and the listed networks are routed instead.
    /// </summary>
    public static string OpenVpn(string source, Options options)
    {
        var text = File.ReadAllText(source);
        var ended = text.TrimEnd() + Environment.NewLine;
        return options.Mode switch
        {
            Routing.Full => ended + "redirect-gateway def1" + Environment.NewLine,
            Routing.Split => ended + string.Join(Environment.NewLine, ["route-nopull", .. options.Routes.Select(route => NetPrefix.Parse(route).OpenVpnRoute)]) + Environment.NewLine,
            _ => text
        };
    }

    static string AllowedIps(string text, string value) =>
        Regex.Replace(text, @"(?im)^([ \t]*AllowedIPs[ \t]*=).*$", m => m.Groups[1].Value + " " + value);
}

internal static class WireGuardTrafficParser
{
    /// <summary>
    /// Lines are "peer key, tab, received bytes, tab, sent bytes", as "wg show TUNNEL transfer"
    /// prints them. The counters of all peers are summed; output without such a line gives null.
    /// </summary>
    public static (ulong Received, ulong Sent)? Parse(string output)
    {
        (ulong Received, ulong Sent)? total = null;
        foreach (var line in output.Split('\n'))
        {
            var parts = line.Trim().Split('\t');
            if (parts.Length == 3 && ulong.TryParse(parts[1], out var received) && ulong.TryParse(parts[2], out var sent))
                total = (received + (total?.Received ?? 0), sent + (total?.Sent ?? 0));
        }
        return total;
    }
}
