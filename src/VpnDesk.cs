/*
 * Models IP network prefixes and VPN profiles, and turns a user's routing text into validated
 * routes. Options.Parse checks the raw mode, destinations, DNS domain, servers and gateway, then
 * stores them as normalized strings. ResolveRoutes later re-parses those strings, resolves each
 * rule and merges the results into unique NetPrefix routes. NetPrefix keeps its address masked to
 * its length, and Contains and Overlaps rely on that.
 */
using System.Net;
using System.Net.Sockets;

namespace VpnDesk;

/// <summary>
/// An address plus a prefix length. Parse clears the host bits, so equal networks compare equal as
/// record values.
/// </summary>
readonly record struct NetPrefix(IPAddress Address, int Bits)
{
    public bool V6 => Address.AddressFamily == AddressFamily.InterNetworkV6;

    public bool IsUnicast
    {
        get
        {
            if (V6)
            {
                return !Address.IsIPv6Multicast && !Address.IsIPv6LinkLocal;
            }

            var b = Address.GetAddressBytes();
            return b[0] < 224 && (b[0] != 169 || b[1] != 254);
        }
    }

    /// <summary>
    /// Both network addresses are masked, so two prefixes overlap exactly when one contains the
    /// other's network address.
    /// </summary>
    public bool Overlaps(NetPrefix other) => Contains(other.Address) || other.Contains(Address);

    public override string ToString() => $"{Address}/{Bits}";

    public static NetPrefix Parse(string text)
    {
        var parts = text.Split('/');
        // IPv4 text must round-trip exactly, so shortened forms such as "10.1" are rejected.
        // IPv4-mapped and scoped IPv6 addresses are refused as well.
        if (parts.Length is < 1 or > 2
            || !IPAddress.TryParse(parts[0], out var ip)
            || ip.IsIPv4MappedToIPv6
            || ip.AddressFamily == AddressFamily.InterNetworkV6 && ip.ScopeId != 0
            || ip.AddressFamily == AddressFamily.InterNetwork && ip.ToString() != parts[0])
        {
            throw new ArgumentException("Некорректная сеть или IP: " + text);
        }

        var bytes = ip.GetAddressBytes();
        // Without a slash the prefix is a single host: 32 bits for IPv4, 128 for IPv6.
        var bits = bytes.Length * 8;
        if (parts.Length == 2 && (!int.TryParse(parts[1], out bits) || bits < 0 || bits > bytes.Length * 8))
        {
            throw new ArgumentException("Некорректная длина префикса: " + text);
        }

        return new(new(Mask(bytes, bits)), bits);
    }

    public string ProbeAddress
    {
        get
        {
            var bytes = Address.GetAddressBytes();
            if (Bits < bytes.Length * 8 - 1)
            {
                bytes[^1] |= 1;
            }

            return new IPAddress(bytes).ToString();
        }
    }

    /// <summary>
    /// Masks the candidate to this length and compares it with the stored network address. An
    /// address of the other family never matches.
    /// </summary>
    public bool Contains(IPAddress address) => address.AddressFamily == Address.AddressFamily && Mask(address.GetAddressBytes(), Bits).SequenceEqual(Address.GetAddressBytes());

    /// <summary>
    /// For IPv4 the length becomes a dotted mask, e.g. /20 gives 255.255.240.0.
    /// </summary>
    public string OpenVpnRoute => V6 ? "route-ipv6 " + this : $"route {Address} {new IPAddress(Mask([255, 255, 255, 255], Bits))} vpn_gateway";

    /// <summary>
    /// Changes the given array in place and returns it.
    /// </summary>
    private static byte[] Mask(byte[] bytes, int bits)
    {
        for (var i = 0; i < bytes.Length; i++)
        {
            // Bits kept in byte i. For 20 bits the bytes keep 8, 8, 4 and 0, giving masks 0xff,
            // 0xff, 0xf0 and 0x00.
            var keep = Math.Clamp(bits - i * 8, 0, 8);
            bytes[i] &= (byte)(0xff << 8 - keep);
        }

        return bytes;
    }
}

readonly record struct ResolvedRoute(NetPrefix Prefix, string? Gateway);

enum Routing { Original, Full, Split, Except }

enum Backend { Windows, WireGuard, OpenVpn }

record Profile(
    string Id,
    string Name,
    Backend Backend,
    string Source,
    string Protocol,
    bool AllUsers = false,
    bool OriginalSplit = false,
    string[]? OriginalRoutes = null)
{
    public bool Native => Backend == Backend.Windows;
    public string TunnelName => "VpnDesk-" + Id;
}

record Options(
    Routing Mode = Routing.Original,
    string[]? Networks = null,
    string Domain = "",
    string[]? Servers = null,
    string? Gateway = null)
{
    /// <summary>
    /// Neither property returns null, so callers can enumerate without checks.
    /// </summary>
    public string[] Routes => Networks ?? [];
    public string[] Dns => Servers ?? [];

    public static Options Parse(Routing mode, string routes, string domain, string servers, string gateway = "")
    {
        // Only Split and Except read destinations. Other modes store an empty list and ignore the
        // text.
        var split = mode is Routing.Split or Routing.Except;
        var rules = split ? RouteRule.ParseList(routes, mode == Routing.Split) : [];
        if (split && rules.Length == 0)
        {
            throw new ArgumentException("Добавь хотя бы одно назначение.");
        }

        if (rules.Length > 48)
        {
            throw new ArgumentException("В профиле можно указать до 48 назначений.");
        }

        domain = domain.Trim().Trim('.');
        // Each token must be a plain IP, since IPv4-mapped or scoped IPv6 addresses fail. Repeated
        // servers are dropped.
        var dns = Tokens(servers).Select(s => IPAddress.TryParse(s, out var ip) && !ip.IsIPv4MappedToIPv6 && (ip.AddressFamily != AddressFamily.InterNetworkV6 || ip.ScopeId == 0) ? ip : throw new ArgumentException("Некорректный IP DNS-сервера: " + s)).Distinct().ToArray();
        // Domain and servers go together, and one without the other is refused.
        if (domain.Length == 0 != (dns.Length == 0))
        {
            throw new ArgumentException("Укажи и внутренний домен, и IP DNS-сервера.");
        }

        // The suffix must be an ASCII DNS name with at least one dot and no '*' or '_'.
        if (domain.Length > 0 && (Uri.CheckHostName(domain) != UriHostNameType.Dns || domain.Any(c => c > 127 || c is '*' or '_') || !domain.Contains('.')))
        {
            throw new ArgumentException("Укажи DNS-суффикс.");
        }

        // A default gateway is kept only in Split mode and is checked by RouteRule.Ipv4Gateway.
        gateway = mode == Routing.Split ? gateway.Trim() : "";
        return new(mode, rules.Select(rule => rule.ToString()).ToArray(), domain.ToLowerInvariant(), dns.Select(a => a.ToString()).ToArray(), gateway.Length == 0 ? null : RouteRule.Ipv4Gateway(gateway));
    }

    /// <summary>
    /// True for a profile-wide gateway or for any Split destination written with " via ".
    /// </summary>
    public bool HasCustomGateways => Gateway != null || Mode == Routing.Split && Routes.Any(route => route.Contains(" via ", StringComparison.OrdinalIgnoreCase));

    public async Task<ResolvedRoute[]> ResolveRoutes()
    {
        if (Mode is not (Routing.Split or Routing.Except))
        {
            return [];
        }

        // One 15-second token bounds all rule resolutions, which run concurrently.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // Re-parses the stored normalized strings with the same mode flag as Parse.
        var groups = await Task.WhenAll(RouteRule.ParseList(string.Join("\n", Routes), Mode == Routing.Split).Select(rule => rule.Resolve(timeout.Token)));
        var unique = new Dictionary<NetPrefix, ResolvedRoute>();
        foreach (var route in groups.SelectMany(group => group))
        {
            // A rule's own gateway wins over the profile gateway. IPv6 prefixes always end up with
            // none.
            var gateway = route.Prefix.V6 ? null : route.Gateway ?? Gateway;
            var normalized = route with { Gateway = gateway };
            // Repeated prefixes merge when their gateways agree and fail when they differ.
            if (unique.TryGetValue(route.Prefix, out var old) && old.Gateway != gateway)
            {
                throw new ArgumentException($"У назначения {route.Prefix} несколько разных шлюзов.");
            }

            unique[route.Prefix] = normalized;
        }

        // The limit applies after resolution, because one rule can yield several routes.
        if (unique.Count > 96)
        {
            throw new ArgumentException("Получилось более 96 маршрутов после разрешения DNS-имён.");
        }

        // In Split mode every DNS server must lie inside some resolved prefix.
        if (Mode == Routing.Split && Dns.Any(d => !unique.Keys.Any(n => n.Contains(IPAddress.Parse(d)))))
        {
            throw new ArgumentException("Добавь адрес внутреннего DNS в список сетей VPN.");
        }

        return [.. unique.Values];
    }

    /// <summary>
    /// Splits on whitespace, commas and semicolons, dropping empty entries.
    /// </summary>
    static IEnumerable<string> Tokens(string input) => input.Split(new[] { ' ', '\t', '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
}
