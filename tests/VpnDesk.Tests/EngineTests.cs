/*
 * Drives VpnEngine end to end and checks what it leaves behind rather than its internals: the RAS
 * list from Ras.Connected, the routing read back through WindowsVpn, the NRPT file and the state
 * directories under StandIns.State. Each test builds its own engine and profiles. Most check that
 * Disconnect, DisconnectAll or Recover put back what connecting changed.
 */
namespace VpnDesk.Tests;

/// <summary>
/// VpnEngine with Ras, WindowsVpn, OpenVpnSession and Commands on the stand-ins of stubs/.
/// </summary>
public class EngineTests
{
    [Fact]
    public async Task NativeDialAsksOnceRemembersAndHangsUp()
    {
        var office = (await StandIns.Windows(("Office", false, [])))[0];
        var engine = new VpnEngine();
        var asked = new List<string>();
        // Records each Windows prompt as name|user, so the list shows how often the user was asked
        // and which saved user name was offered.
        Task<Login?> Prompt(string name, string user, Login? answer) { asked.Add(name + "|" + user); return Task.FromResult(answer); }

        // No credentials are saved yet, so Ras.Dial goes straight to the prompt, and a null answer
        // makes Connect return false instead of throwing.
        Assert.False(await engine.Connect(office, new Options(), [], StandIns.NoPrompt, (n, u) => Prompt(n, u, null), () => true));
        // The rejected password throws, and Remember has no effect here because Ras.Dial stores
        // credentials only after a successful dial.
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.Connect(office, new Options(), [], StandIns.NoPrompt, (n, u) => Prompt(n, u, new Login("alice", "wrong", true)), () => true));
        // DialOnce hangs up any handle a failed RasDial returns, so the failed attempt leaves no
        // connection.
        Assert.Empty(Ras.Connected());
        Assert.True(await engine.Connect(office, new Options(), [], StandIns.NoPrompt, (n, u) => Prompt(n, u, new Login("alice", "secret", true)), () => true));
        Assert.Equal("Подключён", engine.Status(office));
        var connection = Assert.Single(Ras.Connected());
        Assert.Equal(("Office", false), (connection.Name, connection.AllUsers));
        Assert.StartsWith("10.201.", Ras.LocalIpv4Address(office));
        Assert.NotNull(Ras.Statistics(connection.Handle));
        Assert.Equal(ConnectionLoss.None, await engine.PollManaged(office, true, true));

        await engine.Disconnect(office);
        Assert.Empty(Ras.Connected());
        Assert.Null(engine.Status(office));
        // Ras.Dial tries saved credentials before any prompt, so the login remembered above is
        // used here.
        Assert.True(await engine.Connect(office, new Options(), [], StandIns.NoPrompt, StandIns.NoWindowsPrompt, () => true));
        // All three prompts offered an empty user name, because nothing was saved until after the
        // third dial succeeded.
        Assert.Equal(["Office|", "Office|", "Office|"], asked);
        // A connection that went down outside the program is reported and cleaned up.
        Assert.Equal(ConnectionLoss.Interrupted, await engine.PollManaged(office, false, true));
        // After the loss is reported, the engine no longer manages the profile.
        Assert.False(engine.Manages(office));
    }

    [Fact]
    public async Task OriginalLeavesProfileRoutingAndFullTurnsSplitOffUntilDisconnect()
    {
        // The all-users entry already has split routing with one route, so both values can be
        // compared before, during and after a session.
        var office = (await StandIns.Windows(("Office", true, ["10.10.0.0/16"])))[0];
        var before = await WindowsVpn.ReadRouting(office);
        var engine = new VpnEngine();
        await engine.Connect(office, new Options(), [], StandIns.NoPrompt, StandIns.Alice, () => true);
        var during = await WindowsVpn.ReadRouting(office);
        Assert.True(during.Split);
        Assert.Equal(before.Routes, during.Routes);
        await engine.Disconnect(office);

        // Full routing turns split off only for the session, and disconnecting restores both
        // values read at the start.
        await engine.Connect(office, new Options(Routing.Full), [], StandIns.NoPrompt, StandIns.Alice, () => true);
        Assert.False((await WindowsVpn.ReadRouting(office)).Split);
        await engine.Disconnect(office);
        var after = await WindowsVpn.ReadRouting(office);
        Assert.True(after.Split);
        Assert.Equal(before.Routes, after.Routes);
    }

    [Fact]
    public async Task TwoSplitTunnelsWithDisjointNetworksRunTogetherAndOverlapsAreRefused()
    {
        var profiles = await StandIns.Windows(("A", false, []), ("B", false, []), ("C", false, []));
        var engine = new VpnEngine();
        Task<bool> Connect(Profile p, string routes, string domain = "", string servers = "") =>
            engine.Connect(p, Options.Parse(Routing.Split, routes, domain, servers), [], StandIns.NoPrompt, StandIns.Alice, () => true);

        async Task ConnectBoth()
        {
            Assert.True(await Connect(profiles[0], "10.10.0.0/16", "a.example", "10.10.0.53"));
            // B reaches its network through an explicit gateway, which must appear as that live
            // route's next hop.
            Assert.True(await Connect(profiles[1], "10.20.0.0/16 via 10.201.2.1", "b.example", "10.20.0.53"));
        }

        await ConnectBoth();
        var live = await WindowsVpn.ReadLiveRoutes();
        Assert.Contains(live, route => route.Prefix == NetPrefix.Parse("10.20.0.0/16") && route.NextHop == "10.201.2.1");
        // Each of the two domains adds a rule tagged with the marker, so the marker appears
        // exactly twice.
        Assert.Equal(2, File.ReadAllText(Path.Combine(StandIns.State, "nrpt.json")).Split(["VpnDesk-managed:"], StringSplitOptions.None).Length - 1);
        var clash = await Assert.ThrowsAsync<InvalidOperationException>(() => Connect(profiles[2], "10.10.5.0/24"));
        Assert.Contains("пересекается", clash.Message);
        Assert.Equal(2, Ras.Connected().Length);

        await engine.DisconnectAll();
        Assert.Empty(Ras.Connected());
        Assert.DoesNotContain("VpnDesk-managed:", File.ReadAllText(Path.Combine(StandIns.State, "nrpt.json")));
        Assert.All(profiles.Take(2), p => Assert.False(Ras.ClassRouteDisabled(p)));
        Assert.Empty((await WindowsVpn.ReadRouting(profiles[0])).Routes);
        // The gateway route went with its interface, so the same interfaces take it again.
        await ConnectBoth();
    }

    [Fact]
    public async Task ExceptBypassesTheListedNetworksUntilRecoveryUndoesIt()
    {
        var office = (await StandIns.Windows(("Office", true, ["10.10.0.0/16"])))[0];
        var engine = new VpnEngine();
        await engine.Connect(office, Options.Parse(Routing.Except, "203.0.113.0/24", "", ""), [], StandIns.NoPrompt, StandIns.Alice, () => true);
        Assert.False((await WindowsVpn.ReadRouting(office)).Split);
        // Except mode turns split off and sends the listed network past the tunnel as a live route
        // on interface index 1.
        Assert.Contains(await WindowsVpn.ReadLiveRoutes(), route => route.Prefix == NetPrefix.Parse("203.0.113.0/24") && route.Index == 1);

        // A new engine, as after a crash, finds the journal and undoes the session.
        await new VpnEngine().Recover();
        // Recover hangs up the leftover connection, removes the bypass route, restores split and
        // deletes the sessions directory.
        Assert.Empty(Ras.Connected());
        Assert.DoesNotContain(await WindowsVpn.ReadLiveRoutes(), route => route.Prefix == NetPrefix.Parse("203.0.113.0/24"));
        Assert.True((await WindowsVpn.ReadRouting(office)).Split);
        Assert.False(Directory.Exists(LocalFiles.Sessions));
    }

    [Fact]
    public async Task OpenVpnAsksForCredentialsReportsRateAndStops()
    {
        StandIns.Reset();
        StandIns.Account("vpn.example.net");
        var source = StandIns.WriteFile("office.ovpn", "client\nremote vpn.example.net 1194\nauth-user-pass\n");
        var office = new Profile("ovpn-1", "Office", Backend.OpenVpn, source, "OpenVPN");
        var engine = new VpnEngine();
        // The answers are used in order: the wrong password for the first connect, the right one
        // for the second.
        var answers = new Queue<(string, string)>([("alice", "wrong"), ("alice", "secret")]);
        // Only a first ask for Office that wants a user name gets an answer, and any retry gets
        // null.
        Task<(string Username, string Password)?> Prompt(string name, bool askUser, bool retry) =>
            Task.FromResult<(string, string)?>(name == "Office" && askUser && !retry ? answers.Dequeue() : null);

        engine.CheckRequirements(office);
        await Assert.ThrowsAsync<VpnCredentialsRequiredException>(() => engine.Connect(office, new Options(), [], Prompt, StandIns.NoWindowsPrompt, () => true));
        Assert.False(engine.Manages(office));
        Assert.True(await engine.Connect(office, Options.Parse(Routing.Split, "10.30.0.0/16", "", ""), [], Prompt, StandIns.NoWindowsPrompt, () => true));
        Assert.Equal("Подключён", engine.Status(office));
        // The split network is installed as a live route on an interface index of 300 or more.
        Assert.Contains(await WindowsVpn.ReadLiveRoutes(), route => route.Prefix == NetPrefix.Parse("10.30.0.0/16") && route.Index >= 300);
        // The test waits before polling so that Rate has positive receive and send figures to
        // report.
        await Task.Delay(2500);
        Assert.Equal(ConnectionLoss.None, await engine.PollManaged(office, false, true));
        Assert.True(engine.Rate(office) is { Receive: > 0, Send: > 0 });

        await engine.Disconnect(office);
        Assert.False(engine.Manages(office));
        // Disconnect must leave no files in the openvpn state directory.
        Assert.Empty(Directory.GetFiles(Path.Combine(StandIns.State, "openvpn")));
    }
}
