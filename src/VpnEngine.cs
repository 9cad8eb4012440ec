/*
 * Tracks every tunnel the app has started in a dictionary keyed by profile id. Each entry pairs a
 * Session journal, which is persisted to disk, with live state such as status, routes, the OpenVPN
 * session and WireGuard probe tasks. Connect validates the new tunnel against those already
 * tracked and writes its journal before changing anything. It then brings the tunnel up and
 * applies bypass, routes and DNS, and calls Disconnect to undo everything on any failure.
 * PollManaged is called repeatedly to refresh status and tears a tunnel down once it is lost.
 * Recover reloads journals left on disk and disconnects them so that saved routing is put back.
 */
using System.Text.RegularExpressions;

namespace VpnDesk;

internal enum ConnectionLoss { None, Interrupted, CredentialsRequired }

internal sealed class VpnEngine
{
    /// <summary>
    /// Per-tunnel state stored in the connections dictionary. Only Journal is written to
    /// RecoveryPath and read back by Recover; everything else lives in memory and is rebuilt by
    /// Connect and the polling methods.
    /// </summary>
    private sealed class ActiveConnection
    {
        public ActiveConnection(Session journal, string recoveryPath)
        {
            Journal = journal;
            RecoveryPath = recoveryPath;
            Status = "Подключение";
            // Empty arrays instead of null let the concurrency checks enumerate routes of any
            // entry, including entries restored by Recover that never confirmed their routes.
            Routes = [];
            InterfaceRoutes = [];
            WireGuardTraffic = new TrafficMeter();
        }

        /// <summary>
        /// Settable because SaveJournal replaces it once the OpenVPN process id, start time and
        /// stop event name are known.
        /// </summary>
        public Session Journal { get; set; }
        public string RecoveryPath { get; }
        public Profile Profile => Journal.Profile;
        public string Status { get; set; }
        public OpenVpnSession? OpenVpn { get; set; }
        public NetPrefix[] Routes { get; set; }
        /// <summary>
        /// Set only by CheckSplitRoutes. A null value means the tunnel's interface was never
        /// confirmed, and ValidateConcurrent then refuses any further connection.
        /// </summary>
        public uint? InterfaceIndex { get; set; }
        public NetPrefix[] InterfaceRoutes { get; set; }
        /// <summary>
        /// Handshake check started by PollWireGuard and collected on a later poll once finished, so
        /// a poll never waits for the wg command.
        /// </summary>
        public Task<bool>? WireGuardProbe { get; set; }
        public Task? WireGuardTrafficProbe { get; set; }
        public TrafficMeter WireGuardTraffic { get; }
        /// <summary>
        /// Earliest UTC time for the next service query. The default value lets the first poll
        /// query at once.
        /// </summary>
        public DateTime NextProbe { get; set; }
        public bool Handshake { get; set; }
        /// <summary>
        /// Set by Recover and at the start of Disconnect. While true, new connections are refused
        /// and PollManaged calls Disconnect again instead of refreshing status.
        /// </summary>
        public bool CleanupPending { get; set; }
        /// <summary>
        /// Starts as the default value. PollManaged only ever assigns a loss to it and never clears
        /// it, so once set it stays set until the entry is removed.
        /// </summary>
        public ConnectionLoss Loss { get; set; }
    }

    private readonly Dictionary<string, ActiveConnection> connections = [];

    public Profile[] Managed => [.. connections.Values.Select(connection => connection.Profile)];
    public bool Manages(Profile p) => connections.ContainsKey(p.Id);
    public string? Status(Profile p) => connections.GetValueOrDefault(p.Id)?.Status;
    /// <summary>
    /// An OpenVPN tunnel reports its own rate. For every other tunnel this returns the meter's
    /// current value, which only ProbeWireGuardTraffic adds samples to.
    /// </summary>
    public TrafficRate? Rate(Profile p)
    {
        if (!connections.TryGetValue(p.Id, out var connection)) return null;
        var openVpn = connection.OpenVpn;
        return openVpn is null ? connection.WireGuardTraffic.Current : openVpn.Rate;
    }

    /// <summary>
    /// The global recovery file is read first, then every connection.json under the sessions
    /// directory. A journal for the same profile id read later replaces an earlier one. All entries
    /// are marked CleanupPending and undone through DisconnectAll. If that throws, the sessions
    /// directory is not deleted, so the journals stay for another attempt.
    /// </summary>
    public async Task Recover()
    {
        List<string> paths = [LocalFiles.Recovery];
        if (Directory.Exists(LocalFiles.Sessions)) paths.AddRange(Directory.GetDirectories(LocalFiles.Sessions).Select(directory => Path.Combine(directory, "connection.json")));
        foreach (var path in paths)
        {
            var journal = LocalFiles.Read<Session>(path);
            if (journal is null) continue;
            var expectedPath = Path.Combine(LocalFiles.SessionDirectory(journal.Profile), "connection.json");
            // A session journal must lie in the directory its own profile maps to, compared
            // case-insensitively. Otherwise the whole recovery stops before any cleanup runs.
            if (path != LocalFiles.Recovery && !path.Equals(expectedPath, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Журнал восстановления не соответствует профилю VPN.");
            connections[journal.Profile.Id] = new ActiveConnection(journal, path) { CleanupPending = true };
        }
        await DisconnectAll();
        if (Directory.Exists(LocalFiles.Sessions)) Directory.Delete(LocalFiles.Sessions, true);
    }

    /// <summary>
    /// Managed is copied to an array before the loop, so Disconnect removing entries cannot disturb
    /// the enumeration. Profiles are handled in reverse of that array's order. A failure does not
    /// stop the loop; every failure adds one "name: message" line, and all lines are thrown
    /// together at the end.
    /// </summary>
    public async Task DisconnectAll()
    {
        var errors = new List<string>();
        foreach (var p in Managed.Reverse())
        {
            try { await Disconnect(p); }
            catch (Exception error) { errors.Add(p.Name + ": " + error.Message); }
        }
        if (errors.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
    }

    /// <summary>
    /// Native profiles need nothing. Other profiles need their source file plus the backend
    /// executables at the fixed Commands paths.
    /// </summary>
    public void CheckRequirements(Profile p)
    {
        if (p.Native) return;
        if (!File.Exists(p.Source)) throw new FileNotFoundException("Файл профиля не найден.", p.Source);
        if (p.Backend == Backend.WireGuard && (!File.Exists(Commands.WireGuardPath) || !File.Exists(Commands.WgPath)))
            throw new InvalidOperationException("Установи официальный WireGuard for Windows в папку по умолчанию.");
        if (p.Backend == Backend.OpenVpn && !File.Exists(Commands.OpenVpnPath))
            throw new InvalidOperationException("Установи OpenVPN Community 2.6 или новее в папку по умолчанию.");
    }

    /// <summary>
    /// Returns generated config text for WireGuard and OpenVPN profiles and null for native ones.
    /// Connect passes adjusted options here, not the options the user chose.
    /// </summary>
    private static string? Prepare(Profile p, Options options) => p.Backend switch
    {
        Backend.WireGuard => ProfileConfigs.WireGuard(p.Source, options),
        Backend.OpenVpn => ProfileConfigs.OpenVpn(p.Source, options),
        _ => null
    };

    /// <summary>
    /// Returns true when the profile is already up or becomes connected. It returns false only when
    /// the native dial declines, after cleanup has run. Cancellation is checked between steps. Once
    /// the journal exists, a cancellation or any other exception goes through the catch block,
    /// which runs Disconnect.
    /// </summary>
    public async Task<bool> Connect(
        Profile p,
        Options options,
        Profile[] nativeActive,
        Func<string, bool, bool, Task<(string Username, string Password)?>> prompt,
        Func<string, string, Task<Login?>> windowsPrompt,
        Func<bool> autoReconnect,
        CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        if (Manages(p) || nativeActive.Any(active => active.Id == p.Id)) return true;

        var requestedRoutes = await options.ResolveRoutes();
        var prefixes = requestedRoutes.Select(rule => rule.Prefix).ToArray();
        // Runs before any system change, using the resolved prefixes, so a clash is rejected with
        // nothing to undo.
        ValidateConcurrent(options, prefixes, [.. connections.Values], nativeActive);
        // In split mode the live route table is captured before connecting. CheckSplitRoutes
        // compares against it to find the routes this tunnel added.
        var tableBefore = options.Mode == Routing.Split
            ? await WindowsVpn.ReadLiveRoutes()
            : [];
        if (p.Backend == Backend.WireGuard)
        {
            // Exit code 0 means the service already exists and aborts the connect. The code treats
            // 1060 as no such service, and any other code also aborts.
            var service = await Commands.Run(Commands.ScPath, ["query", "WireGuardTunnel$" + p.TunnelName]);
            if (service.Code == 0) throw new InvalidOperationException("Служба WireGuard для этого профиля уже существует.");
            if (service.Code != 1060) throw new InvalidOperationException("Не удалось проверить службу WireGuard.");
        }
        if (!p.Native && options.HasCustomGateways) throw new ArgumentException("Явные шлюзы доступны для системных VPN-профилей Windows.");
        var native = options with { Mode = options.Mode == Routing.Except ? Routing.Full : options.Mode, Networks = [.. requestedRoutes.Select(rule => rule.Prefix.ToString())] };
        var config = Prepare(p, native);
        var bypass = options.Mode == Routing.Except ? await WindowsVpn.PlanBypass(requestedRoutes) : [];
        // Native routing is captured only when the mode is not Original, which leaves the profile
        // alone. In split mode the current class-route flag is also stored, so Disconnect can
        // restore it.
        NativeSnapshot? nativeBefore = p.Native && options.Mode != Routing.Original
            ? await WindowsVpn.ReadRouting(p, options.Mode == Routing.Split ? Ras.ClassRouteDisabled(p) : null)
            : null;
        cancellation.ThrowIfCancellationRequested();
        // The journal is written and the entry added before any system change, so both Recover
        // after a crash and the Disconnect in the catch block can find it.
        var connection = new ActiveConnection(
            new Session(p, options, nativeBefore, null, null, null, bypass),
            Path.Combine(LocalFiles.SessionDirectory(p), "connection.json")) { Routes = prefixes };
        SaveJournal(connection, connection.Journal);
        connections.Add(p.Id, connection);
        try
        {
            await WindowsVpn.AddBypass(bypass);
            if (p.Native)
            {
                if (nativeBefore is not null)
                {
                    var routes = nativeBefore.Routes;
                    // In split mode the saved routes are replaced by the requested prefixes that
                    // have no explicit gateway, each with metric 1. Prefixes with a gateway are
                    // applied only after the dial succeeds.
                    if (options.Mode == Routing.Split) routes = [.. requestedRoutes.Where(rule => rule.Gateway is null).Select(rule => new NativeRoute(rule.Prefix.ToString(), 1))];
                    await WindowsVpn.SetRouting(p, nativeBefore, options.Mode == Routing.Split, routes);
                    if (options.Mode == Routing.Split) Ras.ClassRouteDisabled(p, true);
                }
                // A declined dial is not an error: the partial setup is undone and false is
                // returned.
                if (!await Ras.Dial(p, windowsPrompt))
                {
                    await Disconnect(p);
                    return false;
                }
                cancellation.ThrowIfCancellationRequested();
                if (options.Mode == Routing.Split)
                    await WindowsVpn.SetGatewayRoutes(p, [.. requestedRoutes.Where(rule => rule.Gateway is not null)]);
            }
            else
            {
                if (p.Backend == Backend.WireGuard)
                {
                    // The config lives in the session directory, which Disconnect deletes together
                    // with it.
                    var dir = LocalFiles.SessionDirectory(p);
                    Directory.CreateDirectory(dir);
                    var path = Path.Combine(dir, p.TunnelName + ".conf");
                    File.WriteAllText(path, config);
                    var install = await Commands.Run(Commands.WireGuardPath, ["/installtunnelservice", path]);
                    if (install.Code != 0) throw new InvalidOperationException("WireGuard не запустил туннель. Код " + install.Code);
                    // Waits up to 15 seconds, polling every 350 ms, until wg answers for the
                    // tunnel. A cancellation during the delay throws and reaches the cleanup in
                    // the catch block.
                    var until = DateTime.UtcNow.AddSeconds(15);
                    while ((await Commands.Run(Commands.WgPath, ["show", p.TunnelName, "latest-handshakes"])).Code != 0)
                    {
                        if (DateTime.UtcNow > until) throw new TimeoutException("Интерфейс WireGuard не появился.");
                        await Task.Delay(350, cancellation);
                    }
                    var mode = await Commands.Run(Commands.ScPath, ["config", "WireGuardTunnel$" + p.TunnelName, "start=", "demand"]);
                    if (mode.Code != 0) throw new InvalidOperationException("Не удалось настроить запуск службы WireGuard.");
                    // WireGuard keeps this waiting status. Only PollWireGuard changes it, once a
                    // handshake is seen.
                    connection.Status = "Ожидание обмена данными";
                }
                else
                {
                    // Prepare always returns text for OpenVPN profiles, so config is not null
                    // here.
                    var openVpn = new OpenVpnSession(p, config!, prompt, autoReconnect);
                    connection.OpenVpn = openVpn;
                    var process = openVpn.Process;
                    // The process id, UTC start ticks and stop event name are journaled so that
                    // StopOrphanedOpenVpn can find and verify this same process after a crash.
                    SaveJournal(connection, connection.Journal with
                    {
                        ProcessId = process.Id,
                        ProcessStarted = process.StartTime.ToUniversalTime().Ticks,
                        ProcessStopEvent = openVpn.StopEventName
                    });
                    await openVpn.WaitForConnection(cancellation);
                }
            }
            cancellation.ThrowIfCancellationRequested();
            // Runs only after the tunnel is up, because the new interface and its routes must
            // already exist in the live table.
            if (options.Mode == Routing.Split) await CheckSplitRoutes(connection, [.. connections.Values.Where(other => other != connection)], tableBefore);
            await WindowsVpn.VerifyBypass(bypass);
            await WindowsVpn.AddDns(p, options);
            cancellation.ThrowIfCancellationRequested();
            if (p.Backend is not Backend.WireGuard) connection.Status = "Подключён";
            return true;
        }
        catch (Exception error)
        {
            // Any failure, cancellation included, is undone through Disconnect. If that also
            // fails, both messages are combined and the original error is kept as the inner
            // exception. Otherwise the original exception is rethrown unchanged.
            try { await Disconnect(p); }
            catch (Exception failedRecovery) { throw new InvalidOperationException(error.Message + "\nВосстановление: " + failedRecovery.Message, error); }
            throw;
        }
    }

    private static async Task CheckSplitRoutes(
        ActiveConnection connection,
        ActiveConnection[] previous,
        WindowsVpn.InterfaceRoute[] tableBefore)
    {
        var tableAfter = await WindowsVpn.ReadLiveRoutes();
        var byInterface = tableAfter.Where(route => !tableBefore.Contains(route))
            .GroupBy(route => route.Index)
            .Where(routes => connection.Routes.All(prefix => routes.Any(route => route.Prefix == prefix)))
            .ToArray();
        if (byInterface.Length != 1)
            throw new InvalidOperationException("Не удалось подтвердить отдельный VPN-интерфейс для выбранных маршрутов.");
        var index = byInterface[0].Key;
        var interfaceRoutes = GetInterfacePrefixes([.. tableAfter], index);
        connection.InterfaceIndex = index;
        connection.InterfaceRoutes = interfaceRoutes;
        foreach (var old in previous)
        {
            if (old.CleanupPending)
                throw new InvalidOperationException("Заверши отключение «" + old.Profile.Name + "» перед новым подключением.");
            if (!CanShareRoutes(connection.Journal.Options, connection.Routes)
                || !CanShareRoutes(old.Journal.Options, old.Routes))
                throw new InvalidOperationException("Для одновременной работы у обоих профилей выбери «Только указанные назначения» и укажи сети каждого VPN.");
            if (old.InterfaceIndex is not { } oldIndex)
                throw new InvalidOperationException("Не удалось подтвердить отдельный VPN-интерфейс для «" + old.Profile.Name + "».");
            if (oldIndex == index)
                throw new InvalidOperationException("Разные аккаунты пытаются использовать один интерфейс. Запусти приложение в изолированном профиле.");
            // A /0 or /1 prefix on that connection's interface covers all or half of the address
            // space, so no other tunnel can share it.
            if (old.InterfaceRoutes.Any(prefix => prefix.Bits <= 1))
                throw new InvalidOperationException("VPN «" + old.Profile.Name + "» использует маршрут для всего или половины трафика.");
            // Any overlap between this connection's requested and interface prefixes and that
            // connection's combined sets throws, naming that connection's profile.
            CheckRouteConflicts(connection.Routes.Concat(interfaceRoutes), old.Routes.Concat(old.InterfaceRoutes), old.Profile.Name);
            var domain = connection.Journal.Options.Domain;
            var oldDomain = old.Journal.Options.Domain;
            // Domains clash when they are equal or one is a subdomain of the other: corp.example
            // and vpn.corp.example clash, while example.com and myexample.com do not, because of
            // the leading dot. An empty domain on either side skips the check.
            if (domain.Length > 0 && oldDomain.Length > 0 && (
                domain.Equals(oldDomain, StringComparison.OrdinalIgnoreCase)
                || domain.EndsWith("." + oldDomain, StringComparison.OrdinalIgnoreCase)
                || oldDomain.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("DNS-домен " + domain + " пересекается с доменом " + oldDomain + " подключения «" + old.Profile.Name + "».");
        }
    }

    /// <summary>
    /// Keeps only unicast prefixes on the given interface, without duplicates.
    /// </summary>
    private static NetPrefix[] GetInterfacePrefixes(WindowsVpn.InterfaceRoute[] table, uint index) =>
    [
        .. table.Where(route => route.Index == index)
            .Select(route => route.Prefix)
            .Where(prefix => prefix.IsUnicast)
            .Distinct()
    ];

    /// <summary>
    /// A precheck before any system change. Any native-active profile not managed here blocks the
    /// connect. Every tracked connection must be fully set up, and both it and the new request must
    /// be split mode with non-empty routes narrower than /1. There must also be no overlapping
    /// routes and no clashing DNS domain. With nothing tracked, only the unmanaged-profile check
    /// applies, so a first tunnel may use any mode.
    /// </summary>
    private void ValidateConcurrent(Options options, NetPrefix[] routes, ActiveConnection[] previous, Profile[] nativeActive)
    {
        var unknown = nativeActive.FirstOrDefault(p => !Manages(p));
        if (unknown is not null) throw new InvalidOperationException("Подключение «" + unknown.Name + "» запущено вне VPN Desk. Для совместной работы подключи оба профиля из VPN Desk.");
        foreach (var old in previous)
        {
            if (old.CleanupPending) throw new InvalidOperationException("Заверши отключение «" + old.Profile.Name + "» перед новым подключением.");
            if (!CanShareRoutes(options, routes) || !CanShareRoutes(old.Journal.Options, old.Routes))
                throw new InvalidOperationException("Для одновременной работы у обоих профилей выбери «Только указанные назначения» и укажи сети каждого VPN.");
            if (old.InterfaceIndex is null)
                throw new InvalidOperationException("Не удалось подтвердить отдельный VPN-интерфейс для «" + old.Profile.Name + "».");
            if (old.InterfaceRoutes.Any(prefix => prefix.Bits <= 1))
                throw new InvalidOperationException("VPN «" + old.Profile.Name + "» использует маршрут для всего или половины трафика.");
            CheckRouteConflicts(routes, old.Routes.Concat(old.InterfaceRoutes), old.Profile.Name);
            var domain = options.Domain;
            var oldDomain = old.Journal.Options.Domain;
            if (domain.Length > 0 && oldDomain.Length > 0 && (domain.Equals(oldDomain, StringComparison.OrdinalIgnoreCase) || domain.EndsWith("." + oldDomain, StringComparison.OrdinalIgnoreCase) || oldDomain.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("DNS-домен " + domain + " пересекается с доменом " + oldDomain + " подключения «" + old.Profile.Name + "».");
        }
    }

    /// <summary>
    /// Bits &gt; 1 rules out /0 and /1. An empty route list also fails, so a split profile without
    /// networks cannot share.
    /// </summary>
    private static bool CanShareRoutes(Options options, NetPrefix[] routes) =>
        options.Mode == Routing.Split && routes.Length > 0 && routes.All(route => route.Bits > 1);

    /// <summary>
    /// Compares every pair of distinct prefixes and throws on the first overlap.
    /// </summary>
    private static void CheckRouteConflicts(IEnumerable<NetPrefix> routes, IEnumerable<NetPrefix> otherRoutes, string name)
    {
        var first = routes.Distinct().ToArray();
        foreach (var second in otherRoutes.Distinct())
            foreach (var route in first)
                if (route.Overlaps(second)) throw new InvalidOperationException($"Маршрут {route} пересекается с {second} подключения «{name}».");
    }

    /// <summary>
    /// An untracked native profile is still hung up. CleanupPending is set first, so if any step
    /// throws, the entry stays, new connects are refused and PollManaged retries. Teardown runs in
    /// this order: stop the tunnel, remove bypass routes, remove DNS if any was set, then restore
    /// native routing. The journal, the entry and the session directory are removed only after
    /// every step has succeeded, so a failure leaves the journal for Recover.
    /// </summary>
    public async Task Disconnect(Profile p)
    {
        if (!connections.TryGetValue(p.Id, out var connection))
        {
            if (p.Native) await Ras.HangUp(p);
            return;
        }
        connection.CleanupPending = true;
        connection.Status = "Отключение";
        var active = connection.Journal;
        if (p.Native) await Ras.HangUp(p);
        else if (p.Backend == Backend.WireGuard) await StopWireGuard(p);
        else if (connection.OpenVpn is { } openVpn)
        {
            // The live session is stopped and its process disposed. Clearing the reference makes a
            // retry fall through to the journal branch.
            await openVpn.Stop();
            openVpn.Process.Dispose();
            connection.OpenVpn = null;
        }
        else if (active.ProcessId is not null) await StopOrphanedOpenVpn(active);
        await WindowsVpn.RemoveBypass(active.Bypass ?? []);
        if (active.Options.Dns.Length > 0) await WindowsVpn.RemoveDns(p);
        if (active.NativeBefore is { } saved)
        {
            // Current routing is read back and overwritten with the saved split flag and routes.
            // The class-route flag is restored only when one was saved.
            var after = await WindowsVpn.ReadRouting(p);
            await WindowsVpn.SetRouting(p, after, saved.Split, saved.Routes);
            if (saved.ClassRouteDisabled is { } disabled) Ras.ClassRouteDisabled(p, disabled);
        }
        // File.Delete does not throw when the file is already gone, for example after a retried
        // disconnect.
        File.Delete(connection.RecoveryPath);
        connections.Remove(p.Id);
        var directory = LocalFiles.SessionDirectory(p);
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
    }

    /// <summary>
    /// A credentials request takes priority over interruption. Interruption means a native tunnel
    /// is down, OpenVPN is inactive or its management channel is closed, or OpenVPN is reconnecting
    /// while autoReconnect is off. Any loss, or a pending cleanup, triggers Disconnect before the
    /// loss is returned. If Disconnect throws, the exception propagates and the entry remains for
    /// the next poll.
    /// </summary>
    public async Task<ConnectionLoss> PollManaged(Profile p, bool nativeUp, bool autoReconnect)
    {
        if (!connections.TryGetValue(p.Id, out var connection)) return ConnectionLoss.None;
        var openVpn = connection.OpenVpn;
        if (!connection.CleanupPending)
        {
            if (openVpn?.CredentialsRequired == true) connection.Loss = ConnectionLoss.CredentialsRequired;
            else if ((p.Native && !nativeUp) || openVpn?.Active == false || openVpn?.ManagementClosed == true || (!autoReconnect && openVpn?.Reconnecting == true)) connection.Loss = ConnectionLoss.Interrupted;
            if (connection.Loss == ConnectionLoss.None)
            {
                if (p.Native) connection.Status = "Подключён";
                else if (openVpn is not null) connection.Status = openVpn.Reconnecting ? "Переподключение" : openVpn.Status;
                else
                {
                    connection.Status = await PollWireGuard(connection);
                    if (connection.Status is "Подключён" or "Ожидание обмена данными")
                    {
                        // A new traffic probe starts only when none is in flight. The task stores
                        // its own result in the meter, so it is not awaited here.
                        if (connection.WireGuardTrafficProbe is not { IsCompleted: false })
                            connection.WireGuardTrafficProbe = ProbeWireGuardTraffic(connection);
                    }
                    else connection.WireGuardTraffic.Reset();
                }
            }
        }
        if (connection.CleanupPending || connection.Loss != ConnectionLoss.None) await Disconnect(p);
        return connection.Loss;
    }

    /// <summary>
    /// Never waits for a running handshake probe. A finished probe is collected first, and the
    /// service is queried at most every 4 seconds. A line such as "STATE : 4 RUNNING" yields group
    /// "4". Exactly one line matching "key: digit word" with a digit from 1 to 7 must appear,
    /// otherwise the poll throws.
    /// </summary>
    private static async Task<string> PollWireGuard(ActiveConnection connection)
    {
        var p = connection.Profile;
        if (connection.WireGuardProbe is { IsCompleted: true } finished)
        {
            connection.WireGuardProbe = null;
            connection.Handshake = await finished;
        }
        if (connection.WireGuardProbe is null && DateTime.UtcNow >= connection.NextProbe)
        {
            // The next time is moved forward before querying, so a throwing query still waits 4
            // seconds before the next try.
            connection.NextProbe = DateTime.UtcNow.AddSeconds(4);
            var service = await Commands.Run(Commands.ScPath, ["query", "WireGuardTunnel$" + p.TunnelName]);
            if (service.Code == 1060)
            {
                connection.Loss = ConnectionLoss.Interrupted;
                return "Отключён";
            }
            if (service.Code != 0) throw new InvalidOperationException("Не удалось проверить службу WireGuard.");
            var states = Regex.Matches(service.Output, @"(?m)^\s*[^:\r\n]+:[ \t]+([1-7])[ \t]+[^\s]+");
            if (states.Count != 1) throw new InvalidOperationException("Не удалось определить состояние службы WireGuard.");
            // "1" marks the tunnel lost and "4" starts a handshake probe. Any other digit clears
            // Handshake and reports the interface as not running.
            switch (states[0].Groups[1].Value)
            {
                case "1":
                    connection.Loss = ConnectionLoss.Interrupted;
                    return "Отключён";
                case "4":
                    connection.WireGuardProbe = ProbeHandshake(p);
                    break;
                default:
                    connection.Handshake = false;
                    return "Интерфейс не запущен";
            }
        }
        // The not-running status sticks until a service query starts a new probe.
        if (connection.Status == "Интерфейс не запущен" && connection.WireGuardProbe is null)
            return connection.Status;
        // Reflects the last completed probe, which may be up to one probe interval old.
        return connection.Handshake ? "Подключён" : "Ожидание обмена данными";
    }

    private static async Task ProbeWireGuardTraffic(ActiveConnection connection)
    {
        var p = connection.Profile;
        // A sample is added only when the command succeeds and the parser finds the counters.
        // Otherwise the meter keeps its previous samples.
        var result = await Commands.Run(Commands.WgPath, ["show", p.TunnelName, "transfer"]);
        var totals = WireGuardTrafficParser.Parse(result.Output);
        if (result.Code == 0 && totals is not null) connection.WireGuardTraffic.Observe(totals.Value.Received, totals.Value.Sent);
    }

    /// <summary>
    /// wg prints one peer per line as key, tab, Unix timestamp. A peer counts when its timestamp is
    /// non-zero and within 180 seconds of now. For example, with now 1000, a time of 900 gives 100
    /// and passes, while a time of 0 is always rejected.
    /// </summary>
    private static async Task<bool> ProbeHandshake(Profile p)
    {
        var result = await Commands.Run(Commands.WgPath, ["show", p.TunnelName, "latest-handshakes"]);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return result.Code == 0 && result.Output.Split('\n').Any(line =>
        {
            var parts = line.Split('\t', 2);
            return parts.Length == 2 && long.TryParse(parts[1].Trim(), out var time) && time > 0 && Math.Abs(now - time) < 180;
        });
    }

    /// <summary>
    /// Memory is updated before the file, so the in-memory journal is already current even if the
    /// write throws.
    /// </summary>
    private static void SaveJournal(ActiveConnection connection, Session current)
    {
        connection.Journal = current;
        LocalFiles.Write(connection.RecoveryPath, current);
    }

    /// <summary>
    /// Returns at once when the service is absent. The uninstall command's exit code is ignored.
    /// Instead the service is queried up to 30 times, 300 ms apart (about 9 seconds), and the
    /// method throws if it is still present. That throw keeps the connection for a retry.
    /// </summary>
    private static async Task StopWireGuard(Profile p)
    {
        var service = "WireGuardTunnel$" + p.TunnelName;
        var query = await Commands.Run(Commands.ScPath, ["query", service]);
        if (query.Code == 1060) return;
        if (query.Code != 0) throw new InvalidOperationException("Не удалось проверить службу WireGuard.");
        if (!File.Exists(Commands.WireGuardPath)) throw new InvalidOperationException("Для отключения туннеля нужен установленный WireGuard.");
        await Commands.Run(Commands.WireGuardPath, ["/uninstalltunnelservice", p.TunnelName]);
        for (var index = 0; index < 30; index++)
        {
            query = await Commands.Run(Commands.ScPath, ["query", service]);
            if (query.Code == 1060) return;
            await Task.Delay(300);
        }
        throw new InvalidOperationException("Служба WireGuard ещё не остановлена.");
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id, which counts as already
    /// stopped. Matching start ticks and the OpenVPN executable path ensure that a reused id never
    /// belongs to an unrelated process. A stop event must match Global\VpnDesk.Stop. followed by 32
    /// lowercase hex digits. When it exists, it is signalled and the process gets 8 seconds to
    /// exit.
    /// </summary>
    private static async Task StopOrphanedOpenVpn(Session active)
    {
        System.Diagnostics.Process process;
        try { process = System.Diagnostics.Process.GetProcessById(active.ProcessId!.Value); }
        catch (ArgumentException) { return; }
        using (process)
        {
            if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != active.ProcessStarted)
                return;
            if (!string.Equals(process.MainModule?.FileName, Commands.OpenVpnPath, StringComparison.OrdinalIgnoreCase))
                return;
            if (active.ProcessStopEvent is { } eventName
                && Regex.IsMatch(eventName, @"\AGlobal\\VpnDesk\.Stop\.[a-f0-9]{32}\z")
                && EventWaitHandle.TryOpenExisting(eventName, out var stopEvent))
            {
                using (stopEvent) stopEvent.Set();
                try
                {
                    await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(8));
                    return;
                }
                catch (TimeoutException) { }
            }
            // Reached when there is no usable stop event or the graceful exit timed out. The whole
            // process tree is killed and given 8 more seconds. A second timeout throws from
            // WaitAsync.
            if (!process.HasExited) process.Kill(true);
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(8));
        }
    }
}
