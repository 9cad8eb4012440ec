/*
 * Turns user-entered route lists into route rules and expands them into concrete routes. ParseList
 * splits the text into entries and sends each through Parse, which accepts an IP or CIDR prefix or
 * falls back to a normalized DNS name. Gateways are allowed only as "destination via IPv4" and are
 * checked by Ipv4Gateway. Resolve returns a literal prefix as-is and looks names up in DNS when it
 * runs.
 */
namespace VpnDesk;

using System.Globalization;

sealed record RouteRule(string Destination, NetPrefix? Prefix, string? Gateway) {
    public override string ToString() => Gateway is null ? Destination : $"{Destination} via {Gateway}";

    /// <summary>
    /// Entries are split on newlines, commas and semicolons, then on whitespace. So "a b" gives two
    /// rules, while exactly three tokens with "via" in the middle give one rule with a gateway.
    /// Duplicates are removed by record equality, and Distinct keeps the order in which rules first
    /// appear.
    /// </summary>
    public static RouteRule[] ParseList(string input, bool allowGateways) {
        var values = new List<RouteRule>();
        var parts = input.Split(['\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts) {
            var viaParts = part.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (viaParts.Length == 3 && viaParts[1].Equals("via", StringComparison.OrdinalIgnoreCase)) {
                if (!allowGateways) throw new ArgumentException("Шлюз можно указать только для маршрута через VPN.");
                values.Add(Parse(viaParts[0], Ipv4Gateway(viaParts[2])));
                continue;
            }
            foreach (var single in viaParts) values.Add(Parse(single, null));
        }
        return values.Distinct().ToArray();
    }

    static RouteRule Parse(string destination, string? gateway) {
        NetPrefix? prefix = null;
        try { prefix = NetPrefix.Parse(destination); }
        catch (ArgumentException) when (!destination.Contains('/') && !destination.Contains(':')) {
            var normalized = new IdnMapping().GetAscii(destination.TrimEnd('.')).ToLowerInvariant();
            if (!normalized.Contains('.') || Uri.CheckHostName(normalized) != UriHostNameType.Dns ||
                !normalized[(normalized.LastIndexOf('.') + 1)..].Any(char.IsAsciiLetter) || normalized.Contains('_'))
                throw new ArgumentException("Некорректный IP, CIDR или DNS-имя: " + normalized);
            destination = normalized;
        }
        if (prefix is { Bits: 0 }) throw new ArgumentException("Маршрут /0 задаётся режимом всего трафика.");
        if (gateway is not null && prefix is { V6: true }) throw new ArgumentException("Явный шлюз поддерживается для IPv4-маршрутов.");
        // Literal destinations are stored in the prefix's own text form, so equal prefixes written
        // differently can collapse in Distinct.
        return new(prefix?.ToString() ?? destination, prefix, gateway);
    }

    public static string Ipv4Gateway(string value) =>
        System.Net.IPAddress.TryParse(value, out var address) && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && address.ToString() == value &&
        !Equals(address, System.Net.IPAddress.Any) && !Equals(address, System.Net.IPAddress.Broadcast) && !System.Net.IPAddress.IsLoopback(address) && address.GetAddressBytes()[0] < 224
            ? address.ToString() : throw new ArgumentException("Некорректный IPv4-адрес шлюза: " + value);

    public async Task<ResolvedRoute[]> Resolve(CancellationToken token) {
        if (Prefix is { } prefix) return [new(prefix, Gateway)];
        System.Net.IPAddress[] addresses;
        // DNS failure and cancellation both surface as InvalidOperationException, so callers never
        // see OperationCanceledException from here.
        try { addresses = await System.Net.Dns.GetHostAddressesAsync(Destination).WaitAsync(token); }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or OperationCanceledException)
        { throw new InvalidOperationException("Не удалось разрешить DNS-имя: " + Destination, ex); }
        // IPv4-mapped IPv6 addresses and scoped IPv6 addresses are dropped. Each remaining address
        // is parsed like a literal destination and keeps the rule's gateway.
        var result = addresses.Where(ip => !ip.IsIPv4MappedToIPv6 && (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork || ip.ScopeId == 0)).Select(ip =>
            new ResolvedRoute(NetPrefix.Parse(ip.ToString()), Gateway)).ToArray();
        return result.Length > 0 ? result : throw new InvalidOperationException("DNS не вернул подходящие IP-адреса для " + Destination);
    }
}
