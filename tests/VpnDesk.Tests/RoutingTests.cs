/*
 * Checks how Options.Parse normalizes or refuses routing input, how RouteRule.Resolve and
 * Options.ResolveRoutes turn rules into concrete prefixes, and how NetPrefix masks, overlaps and
 * formats.
 */
namespace VpnDesk.Tests;

public class RoutingTests
{
    [Fact]
    public void ParseNormalizesDestinationsServersAndGateway()
    {
        var options = Options.Parse(Routing.Split, "10.1.2.3/16, Intranet.Example.\n10.1.0.0/16; 172.16.0.0/12 via 192.168.1.1", " .Corp.Example. ", "10.1.0.53 10.1.0.53", " 10.1.0.1 ");
        Assert.Equal(["10.1.0.0/16", "intranet.example", "172.16.0.0/12 via 192.168.1.1"], options.Routes);
        Assert.Equal("corp.example", options.Domain);
        Assert.Equal(["10.1.0.53"], options.Dns);
        Assert.Equal("10.1.0.1", options.Gateway);
        Assert.True(options.HasCustomGateways);
        // Other modes ignore destinations and the gateway.
        var full = Options.Parse(Routing.Full, "not a route", "", "", "10.1.0.1");
        Assert.Empty(full.Routes);
        Assert.Null(full.Gateway);
    }

    /// <summary>
    /// Each row must throw: an empty split list, a default route, a /33, an incomplete address, a
    /// gateway in Except mode, a domain without servers, a single-label domain, an IPv6 network via
    /// an IPv4 gateway and a loopback gateway.
    /// </summary>
    [Theory]
    [InlineData("Split", "", "", "")]
    [InlineData("Split", "0.0.0.0/0", "", "")]
    [InlineData("Split", "10.1.0.0/33", "", "")]
    [InlineData("Split", "10.1", "", "")]
    [InlineData("Except", "10.1.0.0/16 via 192.168.1.1", "", "")]
    [InlineData("Split", "10.1.0.0/16", "corp.example", "")]
    [InlineData("Split", "10.1.0.0/16", "corp", "10.1.0.53")]
    [InlineData("Split", "fd00::/64 via 192.168.1.1", "", "")]
    [InlineData("Split", "10.1.0.0/16 via 127.0.0.1", "", "")]
    public void ParseRefusesInvalidInput(string mode, string routes, string domain, string servers) =>
        Assert.Throws<ArgumentException>(() => Options.Parse((Routing)Enum.Parse(typeof(Routing), mode), routes, domain, servers));

    [Fact]
    public void ParseAllowsAtMost48Destinations() =>
        Assert.Throws<ArgumentException>(() => Options.Parse(Routing.Split, string.Join(",", Enumerable.Range(1, 49).Select(i => $"10.{i}.0.0/16")), "", ""));

    [Fact]
    public async Task ResolveKeepsLiteralsAndLooksUpNames()
    {
        // A literal prefix resolves to itself, with its gateway as the next hop.
        var literal = await RouteRule.ParseList("10.1.2.0/24 via 192.168.1.1", true).Single().Resolve(CancellationToken.None);
        Assert.Equal([new ResolvedRoute(NetPrefix.Parse("10.1.2.0/24"), "192.168.1.1")], literal);
        var local = await new RouteRule("localhost", null, null).Resolve(CancellationToken.None);
        Assert.Contains(local, route => route.Prefix == NetPrefix.Parse("127.0.0.1"));
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // A name lookup on a cancelled token surfaces as InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new RouteRule("vpndesk.invalid", null, null).Resolve(cancelled.Token));
    }

    [Fact]
    public async Task ResolveRoutesRequiresSplitDnsServersInsideTheNetworks()
    {
        var outside = Options.Parse(Routing.Split, "10.1.0.0/16", "corp.example", "10.2.0.53");
        await Assert.ThrowsAsync<ArgumentException>(outside.ResolveRoutes);
        // Parse accepts both entries because they differ in gateway, but resolving them yields the
        // same prefix twice, which is refused.
        await Assert.ThrowsAsync<ArgumentException>(Options.Parse(Routing.Split, "10.1.0.0/16, 10.1.0.0/16 via 192.168.1.1", "", "").ResolveRoutes);
        Assert.Empty(await Options.Parse(Routing.Original, "10.1.0.0/16", "", "").ResolveRoutes());
    }

    [Fact]
    public void PrefixesMaskHostBitsAndOverlapByContainment()
    {
        var network = NetPrefix.Parse("10.1.2.3/20");
        Assert.Equal("10.1.0.0/20", network.ToString());
        Assert.True(network.Overlaps(NetPrefix.Parse("10.1.15.0/24")));
        Assert.False(network.Overlaps(NetPrefix.Parse("10.1.16.0/24")));
        Assert.Equal("route 10.1.0.0 255.255.240.0 vpn_gateway", network.OpenVpnRoute);
        Assert.Equal("10.1.0.1", network.ProbeAddress);
    }
}
