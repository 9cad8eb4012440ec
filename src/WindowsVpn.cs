/*
 * Reads and changes Windows VPN profiles, routes and NRPT DNS rules by building PowerShell
 * scripts, running them through Commands.PowerShell and parsing the JSON they print with
 * LocalFiles.Deserialize. Discovery lists the per-user and all-users connection sets, and retries
 * by name when a bulk listing reports problems. Routing changes are worked out as a diff against a
 * snapshot that ReadRouting must supply first. Bypass routes follow a plan, add, verify and remove
 * order: PlanBypass marks routes that already exist, so AddBypass and RemoveBypass touch only the
 * routes added here. DNS rules carry the profile id in their comment, so RemoveDns can find them
 * later.
 */
using System.Security.Cryptography;
using System.Text;

namespace VpnDesk;

internal static class WindowsVpn
{
    /// <summary>
    /// Phonebook joins this onto either the common or the per-user application data folder,
    /// depending on the profile scope.
    /// </summary>
    const string PbkRelative = @"Microsoft\Network\Connections\Pbk\rasphone.pbk";
    /// <summary>
    /// RemoveDns matches rules on this exact prefix plus the profile id, so changing it leaves
    /// rules made earlier unreachable.
    /// </summary>
    const string DnsTag = "VpnDesk-managed:";
    /// <summary>
    /// Only defines functions, and each caller appends its own query. With $null names,
    /// Read-VpnBook lists the whole scope. With names, it queries each name alone and keeps only
    /// exact name matches. Every failure becomes an issue entry instead of stopping the script, so
    /// one bad profile does not lose the others. The returned hashtable has the same shape as
    /// BookResult.
    /// </summary>
    const string DiscoveryScript = """
        function Convert-VpnProfile($vpn, $allUsers) {
          @{ Name=$vpn.Name; Server=$vpn.ServerAddress; Protocol=[string]$vpn.TunnelType
            AllUsers=$allUsers; Split=[bool]$vpn.SplitTunneling
            Routes=@($vpn.Routes | ForEach-Object { $_.DestinationPrefix }) }
        }

        function Read-VpnBook($allUsers, $names) {
          $scope = @{ AllUserConnection=$allUsers; ErrorAction='Stop' }
          $issues = [System.Collections.Generic.List[object]]::new()
          $profiles = @(
            if ($null -eq $names) {
              try {
                Get-VpnConnection @scope -WarningAction SilentlyContinue | ForEach-Object {
                  Convert-VpnProfile $_ $allUsers
                }
              } catch {
                $issues.Add(@{ Name=$null; AllUsers=$allUsers; Message=$_.Exception.Message })
              }
            } else {
              foreach ($name in $names) {
                try {
                  $found = @(Get-VpnConnection @scope -Name $name -WarningAction SilentlyContinue |
                    Where-Object { $_.Name -eq $name })
                  if ($found.Count -eq 0) {
                    $issues.Add(@{ Name=$name; AllUsers=$allUsers; Message='Windows не вернула данные профиля.' })
                  }
                  foreach ($vpn in $found) {
                    Convert-VpnProfile $vpn $allUsers
                  }
                } catch {
                  $issues.Add(@{ Name=$name; AllUsers=$allUsers; Message=$_.Exception.Message })
                }
              }
            }
          )
          @{ AllUsers=$allUsers; Profiles=$profiles; Issues=$issues.ToArray() }
        }

        """;

    public static async Task<DiscoveryResult> Discover()
    {
        // Emits two books, the current user first and then all users. Passing the list through
        // -InputObject keeps the JSON an array, and Depth 6 keeps the nested route lists.
        var json = await Commands.PowerShell(DiscoveryScript + """
            $books = @(
              Read-VpnBook $false $null
              Read-VpnBook $true $null
            )
            ConvertTo-Json -InputObject $books -Compress -Depth 6
            """);
        var books = LocalFiles.Deserialize<BookResult[]>(json)
            ?? throw new InvalidOperationException("Windows не вернула список VPN-профилей.");
        var profiles = new List<Profile>();
        var issues = new List<DiscoveryIssue>();
        foreach (var book in books)
        {
            // Each book gets its own case-insensitive map, so a repeated name inside one scope
            // keeps the last entry. The same name in both scopes still gives two profiles.
            var entries = new Dictionary<string, Discovered>(StringComparer.OrdinalIgnoreCase);
            foreach (var vpn in book.Profiles) entries[vpn.Name] = vpn;
            var bookIssues = book.Issues;
            // The targeted retry runs only when the bulk listing reported issues. It asks only for
            // phonebook entry names that the bulk listing did not return.
            if (bookIssues.Length != 0)
            {
                try
                {
                    var missing = Ras.EntryNames(Phonebook(book.AllUsers))
                        .Where(name => !entries.ContainsKey(name))
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    if (missing.Length != 0)
                    {
                        var all = book.AllUsers ? "$true" : "$false";
                        var query = $"$book = Read-VpnBook {all} ({Commands.PsArray(missing)}); " +
                            "ConvertTo-Json -InputObject $book -Compress -Depth 6";
                        var targeted = LocalFiles.Deserialize<BookResult>(await Commands.PowerShell(DiscoveryScript + query))
                            ?? throw new InvalidOperationException("Windows не вернула данные VPN-профилей.");
                        foreach (var vpn in targeted.Profiles) entries[vpn.Name] = vpn;
                        // The targeted issues replace the bulk ones because they describe the same
                        // gaps per name. When nothing is missing, the bulk issues are kept.
                        bookIssues = targeted.Issues;
                    }
                }
                catch (Exception problem) when (problem is InvalidOperationException or TimeoutException)
                {
                    // A failure to read the phonebook or to run the retry is recorded with a null
                    // name. The bulk issues are still added below, and any other exception type
                    // propagates to the caller.
                    issues.Add(new DiscoveryIssue(null, book.AllUsers, problem.Message));
                }
            }
            issues.AddRange(bookIssues);
            // The id is the first 24 hex characters of SHA-256 over scope and upper-cased name. A
            // per-user profile "Work" hashes "False|WORK", so differences in case give the same
            // id, while the all-users copy ("True|WORK") gets a different one. AddDns and
            // RemoveDns rely on this id staying stable between runs.
            profiles.AddRange(entries.Values.Select(entry => new Profile(
                "ras-" + Convert.ToHexString(SHA256.HashData(
                    Encoding.UTF8.GetBytes(entry.AllUsers + "|" + entry.Name.ToUpperInvariant()))).Substring(0, 24),
                entry.Name, Backend.Windows, entry.Server ?? "", entry.Protocol, entry.AllUsers, entry.Split, entry.Routes)));
        }
        return new DiscoveryResult(profiles.ToArray(), issues.ToArray());
    }

    public static string Phonebook(Profile p) => Phonebook(p.AllUsers);

    static string Phonebook(bool allUsers) => Path.Combine(
        Environment.GetFolderPath(allUsers ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData),
        PbkRelative);

    /// <summary>
    /// Adds -AllUserConnection only for all-users profiles, because otherwise the cmdlets look in
    /// the current user's set.
    /// </summary>
    static string Args(Profile p) => " -Name " + Commands.Literal(p.Name) + (p.AllUsers ? " -AllUserConnection" : "");

    /// <summary>
    /// The script throws when Routes is absent, so a failed read never turns into an empty route
    /// list. ClassRouteDisabled is not read from Windows; it is copied from the argument.
    /// </summary>
    public static async Task<NativeSnapshot> ReadRouting(Profile p, bool? classRouteDisabled = null) =>
        (LocalFiles.Deserialize<NativeSnapshot>(await Commands.PowerShell(
            "$vpn=Get-VpnConnection" + Args(p) + """
            ; if (!$vpn.PSObject.Properties['Routes']) { throw 'Windows did not return the profile routes.' }
            ConvertTo-Json -InputObject @{
                Split = [bool]$vpn.SplitTunneling
                Routes = @($vpn.Routes | ForEach-Object { @{Prefix=$_.DestinationPrefix;Metric=[uint32]$_.RouteMetric} })
            } -Compress -Depth 5
            """)) ?? throw new InvalidOperationException("Не удалось прочитать маршруты профиля Windows."))
            with { ClassRouteDisabled = classRouteDisabled };

    public static async Task SetRouting(Profile p, NativeSnapshot current, bool split, NativeRoute[] routes)
    {
        // Nothing runs when split tunnelling matches and the route sets are equal. The set
        // comparison ignores order and duplicates and uses NativeRoute equality.
        if (current.Split == split && current.Routes.ToHashSet().SetEquals(routes)) return;
        var command = new StringBuilder();
        command.Append("$vpnName=").Append(Commands.Literal(p.Name)).Append("; ");
        var vpn = p.AllUsers ? " -AllUserConnection" : "";
        // The split setting is sent only when it changes, with -Force so the cmdlet does not
        // prompt.
        if (current.Split != split)
            command.Append("Set-VpnConnection -Name $vpnName").Append(vpn).Append(" -Force -SplitTunneling:")
                .Append(split ? "$true" : "$false").Append(" | Out-Null; ");
        // Removals are written before additions in one script, so a prefix that appears in both
        // lists is deleted first and then added back with its new metric.
        var removed = current.Routes.Where(route => !routes.Contains(route))
            .Select(route => route.Prefix);
        var added = routes.Where(route => !current.Routes.Contains(route))
            .Select(route => "@{p=" + Commands.Literal(route.Prefix) + ";m=" + route.Metric + "}");
        command.Append("foreach ($prefix in ").Append(Commands.PsArray(removed)).Append(") { ")
            .Append("Remove-VpnConnectionRoute -ConnectionName $vpnName").Append(vpn)
            .Append(" -DestinationPrefix $prefix -Confirm:$false | Out-Null }; ")
            .Append("foreach ($route in @(").Append(string.Join(",", added)).Append(")) { ")
            .Append("Add-VpnConnectionRoute -ConnectionName $vpnName").Append(vpn)
            .Append(" -DestinationPrefix $route.p -RouteMetric $route.m -Confirm:$false | Out-Null }; ");
        await Commands.PowerShell(command.ToString());
    }

    public static async Task SetGatewayRoutes(Profile p, ResolvedRoute[] routes)
    {
        // With no routes to add, the VPN interface is not looked up at all.
        if (routes.Length == 0) return;
        string local = Ras.LocalIpv4Address(p);
        // Polls up to 20 times, 250 ms apart (about 5 seconds), for exactly one IPv4 address equal
        // to the profile's local address. If several interfaces match, the interface alias must
        // equal the profile name. A route with the same prefix and gateway already on that
        // interface is skipped, so repeated calls add nothing twice. Routes go to ActiveStore, so
        // they do not survive a restart.
        await Commands.PowerShell("$localAddress=" + Commands.Literal(local) +
            "; $alias=" + Commands.Literal(p.Name) +
            "; $routes=@(" + string.Join(",", routes.Select(route =>
                "@{Prefix=" + Commands.Literal(route.Prefix.ToString()) +
                ";Gateway=" + Commands.Literal(route.Gateway) + "}")) + "); " +
            """
            for ($i=0; $i -lt 20; $i++) {
              $vpn = @(Get-NetIPAddress -AddressFamily IPv4 -PolicyStore ActiveStore |
                Where-Object { $_.IPAddress -eq $localAddress })
              if ($vpn.Count -gt 1) { $vpn = @($vpn | Where-Object { $_.InterfaceAlias -eq $alias }) }
              if ($vpn.Count -eq 1) { break }
              Start-Sleep -Milliseconds 250
            }
            if ($vpn.Count -ne 1) { throw ('Не найден IPv4-интерфейс VPN: ' + $alias) }
            $index = $vpn[0].InterfaceIndex
            $active = @(Get-NetRoute -AddressFamily IPv4 -PolicyStore ActiveStore |
              Where-Object { $_.InterfaceIndex -eq $index })
            foreach ($rule in $routes) {
              $existing = @($active | Where-Object { $_.DestinationPrefix -eq $rule.Prefix -and $_.NextHop -eq $rule.Gateway })
              if (!$existing.Count) {
                New-NetRoute -InterfaceIndex $index -DestinationPrefix $rule.Prefix -NextHop $rule.Gateway -RouteMetric 1 -PolicyStore ActiveStore | Out-Null
              }
            }
            """);
    }

    /// <summary>
    /// These records mirror the hashtables that the scripts emit, and the property names must stay
    /// in step with the script keys.
    /// </summary>
    sealed record Discovered(string Name, string? Server, string Protocol,
        bool AllUsers, bool Split, string[] Routes);
    sealed record BookResult(bool AllUsers, Discovered[] Profiles, DiscoveryIssue[] Issues);
    internal sealed record DiscoveryIssue(string? Name, bool AllUsers, string Message);
    internal sealed record DiscoveryResult(Profile[] Profiles, DiscoveryIssue[] Issues);
    /// <summary>
    /// Raw JSON form of a route, converted into InterfaceRoute by parsing the prefix text.
    /// </summary>
    sealed record RouteEntry(string Prefix, uint Index, string? NextHop);
    internal readonly record struct InterfaceRoute(NetPrefix Prefix, uint Index, string? NextHop);

    public static async Task<InterfaceRoute[]> ReadLiveRoutes()
    {
        var json = await Commands.PowerShell(
            "$routes = @(Get-NetRoute -PolicyStore ActiveStore |\n" +
            "  ForEach-Object { @{Prefix=$_.DestinationPrefix; Index=[uint32]$_.InterfaceIndex; NextHop=$_.NextHop} })\n" +
            "ConvertTo-Json -InputObject $routes -Compress");
        // Covers every active route on all interfaces and both address families. Empty or null
        // output gives an empty array.
        return (LocalFiles.Deserialize<RouteEntry[]>(json) ?? [])
            .Select(route => new InterfaceRoute(NetPrefix.Parse(route.Prefix), route.Index, route.NextHop))
            .ToArray();
    }

    public static async Task<LiveRoute[]> PlanBypass(ResolvedRoute[] rules)
    {
        string rulesArray = "@(" + string.Join(",", rules.Select(rule =>
            "@{Prefix=" + Commands.Literal(rule.Prefix.ToString()) +
            ";Address=" + Commands.Literal(rule.Prefix.ProbeAddress) + "}")) + ")";
        // For each rule, the route Windows would choose now for the probe address becomes the
        // bypass target. Only MSFT_NetRoute results are kept because Find-NetRoute also returns
        // address objects. Existing is true when an identical route is already active, and a rule
        // with no route fails the whole plan.
        string json = await Commands.PowerShell(
            "$rules=" + rulesArray + "; $active = @(Get-NetRoute -PolicyStore ActiveStore)\n" +
            "$plan = @(foreach ($rule in $rules) {\n" +
            "  $route = Find-NetRoute -RemoteIPAddress $rule.Address |\n" +
            "    Where-Object { $_.CimClass.CimClassName -eq 'MSFT_NetRoute' } | Select-Object -First 1\n" +
            "  if (!$route) { throw ('Не найден маршрут без VPN для ' + $rule.Prefix) }\n" +
            "  $existing = @($active | Where-Object { $_.InterfaceIndex -eq $route.InterfaceIndex -and\n" +
            "    $_.DestinationPrefix -eq $rule.Prefix -and $_.NextHop -eq $route.NextHop })\n" +
            "  @{Prefix=$rule.Prefix; Index=[uint32]$route.InterfaceIndex; NextHop=$route.NextHop; Existing=($existing.Count -gt 0)}\n" +
            "})\nConvertTo-Json -InputObject @($plan) -Compress -Depth 4");
        return LocalFiles.Deserialize<LiveRoute[]>(json) ?? [];
    }

    /// <summary>
    /// Probe is computed from the prefix text, so VerifyBypass tests the same address that
    /// PlanBypass used.
    /// </summary>
    static string LiveRouteArray(IEnumerable<LiveRoute> routes) => "@(" + string.Join(",", routes.Select(route =>
        "@{Prefix=" + Commands.Literal(route.Prefix) +
        "; Index=" + route.Index + "; NextHop=" + Commands.Literal(route.NextHop) +
        "; Probe=" + Commands.Literal(NetPrefix.Parse(route.Prefix).ProbeAddress) + "}")) + ")";

    public static async Task AddBypass(LiveRoute[] routes)
    {
        // Only routes missing from the plan are created, so RemoveBypass can later delete exactly
        // these and leave routes that were already there.
        if (routes.All(route => route.Existing)) return;
        await Commands.PowerShell(
            "$routes=" + LiveRouteArray(routes.Where(route => !route.Existing)) + "; foreach ($route in $routes) {\n" +
            "  New-NetRoute -InterfaceIndex $route.Index -DestinationPrefix $route.Prefix -NextHop $route.NextHop -RouteMetric 1 -PolicyStore ActiveStore | Out-Null\n}");
    }

    /// <summary>
    /// Checks every planned route, including ones that already existed, by asking which route
    /// Windows now picks for each probe address.
    /// </summary>
    public static async Task VerifyBypass(LiveRoute[] routes)
    {
        if (routes.Length == 0) return;
        await Commands.PowerShell(
            "$routes=" + LiveRouteArray(routes) + "; foreach ($rule in $routes) {\n" +
            "  $best = Find-NetRoute -RemoteIPAddress $rule.Probe |\n" +
            "    Where-Object { $_.CimClass.CimClassName -eq 'MSFT_NetRoute' } | Select-Object -First 1\n" +
            "  if (!$best -or $best.InterfaceIndex -ne $rule.Index -or $best.NextHop -ne $rule.NextHop) {\n" +
            "    throw ('Windows не выбрала обход VPN для ' + $rule.Prefix)\n  }\n}");
    }

    public static async Task RemoveBypass(LiveRoute[] routes)
    {
        // Only metric-1 routes with protocol NetMgmt are considered, which matches how
        // New-NetRoute routes are added here. Routes marked Existing are never removed.
        if (routes.All(route => route.Existing)) return;
        await Commands.PowerShell(
            "$routes=" + LiveRouteArray(routes.Where(route => !route.Existing)) + """
            ; $active = @(Get-NetRoute -PolicyStore ActiveStore | Where-Object { $_.RouteMetric -eq 1 -and $_.Protocol -eq 'NetMgmt' })
            foreach ($rule in $routes) {
              $active | Where-Object { $_.InterfaceIndex -eq $rule.Index -and
                $_.DestinationPrefix -eq $rule.Prefix -and $_.NextHop -eq $rule.NextHop } |
                Remove-NetRoute -Confirm:$false
            }
            """);
    }

    /// <summary>
    /// An empty server list adds nothing. Both ".corp.example" and "corp.example" are registered
    /// for Domain "corp.example". The command refuses if any NRPT rule already covers either name,
    /// including one made earlier for this profile. The DNS cache is cleared so lookups start using
    /// the new servers.
    /// </summary>
    public static async Task AddDns(Profile p, Options options)
    {
        if (options.Dns.Length == 0) return;
        await Commands.PowerShell(
            "$domains=" + Commands.PsArray(["." + options.Domain, options.Domain]) + "; " +
            "$existing = @(Get-DnsClientNrptRule | Where-Object { @($_.Namespace | Where-Object { $_ -in $domains }).Count -gt 0 }); " +
            "if ($existing.Count) { throw 'Для этого домена уже есть правило DNS (NRPT).' }; " +
            "Add-DnsClientNrptRule -Namespace $domains -NameServers " + Commands.PsArray(options.Dns) +
            " -DisplayName " + Commands.Literal("VpnDesk " + options.Domain) +
            " -Comment " + Commands.Literal(DnsTag + p.Id) + " -Confirm:$false | Out-Null; Clear-DnsClientCache");
    }

    /// <summary>
    /// Removes every rule tagged with this profile id, and finding none is not an error. The cache
    /// is cleared only when something was removed.
    /// </summary>
    public static async Task RemoveDns(Profile p)
    {
        await Commands.PowerShell(
            "$rules = @(Get-DnsClientNrptRule | Where-Object { $_.Comment -eq " + Commands.Literal(DnsTag + p.Id) + " }); " +
            "foreach ($rule in $rules) { Remove-DnsClientNrptRule -Name $rule.Name -Force }; " +
            "if ($rules.Count) { Clear-DnsClientCache }");
    }
}
