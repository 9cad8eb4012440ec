# Stand-in for the Windows VpnClient, NetTCPIP and DnsClient cmdlets, for running VPN Desk off
# Windows. Only the cmdlets and parameters that VPN Desk's scripts call are here. State lives in
# the folder named by VPNDESK_STUB_STATE, shared with the other stand-ins:
#   vpn.json       the Windows VPN profiles (Name, ServerAddress, TunnelType, AllUserConnection,
#                  SplitTunneling, Routes of DestinationPrefix and RouteMetric)
#   netroutes.json routes added with New-NetRoute, each with the connection that owns its
#                  interface, if any;  nrpt.json  the NRPT rules
#   ras/, wireguard/, openvpn/  connected RAS entries, WireGuard tunnels and OpenVPN processes
# The live route table is a physical interface (index 1, default route through 192.0.2.1) plus
# the added routes plus the routes of every connection, each on an interface of its own. As on
# Windows, a route added on a connection's interface goes with that connection, and does not come
# back when a later connection gets the same interface index.

$State = $env:VPNDESK_STUB_STATE

function Read-State($name) {
    $path = Join-Path $State $name
    if (Test-Path $path) { @(Get-Content -Raw $path | ConvertFrom-Json) | Where-Object { $_ } } else { @() }
}

function Write-State($name, $items) {
    ConvertTo-Json -InputObject @($items) -Depth 6 | Set-Content (Join-Path $State $name)
}

function New-Route($prefix, $index, $nextHop, $metric, $protocol) {
    [pscustomobject]@{ DestinationPrefix = $prefix; InterfaceIndex = [uint32]$index; NextHop = $nextHop
        RouteMetric = [uint32]$metric; Protocol = $protocol; AddressFamily = ($prefix -match ':') ? 'IPv6' : 'IPv4'
        CimClass = [pscustomobject]@{ CimClassName = 'MSFT_NetRoute' } }
}

function Get-Profile($name, $allUsers) {
    $found = @(Read-State vpn.json | Where-Object { $_.Name -eq $name -and [bool]$_.AllUserConnection -eq [bool]$allUsers })
    if (!$found.Count) { throw "VPN connection $name was not found." }
    $found[0]
}

# Every connected tunnel: its interface index, alias, address, routes and an Id that no later
# connection has (its state file and the time that file was written).
function Get-Tunnel {
    foreach ($file in Get-ChildItem (Join-Path $State ras) -File -ErrorAction SilentlyContinue) {
        $entry, $allUsers, $address, $start, $index = (Get-Content $file -TotalCount 1) -split "`t"
        $vpn = @(Read-State vpn.json | Where-Object { $_.Name -eq $entry -and [int][bool]$_.AllUserConnection -eq [int]$allUsers })[0]
        $routes = if ($vpn -and $vpn.SplitTunneling) { @($vpn.Routes | ForEach-Object { @{ Prefix = $_.DestinationPrefix; Metric = $_.RouteMetric } }) } else { @(@{ Prefix = '0.0.0.0/0'; Metric = 1 }) }
        @{ Index = $index; Alias = $entry; Address = $address; Routes = $routes; Id = Get-TunnelId $file }
    }
    foreach ($file in Get-ChildItem (Join-Path $State wireguard) -Filter *.conf -ErrorAction SilentlyContinue) {
        $text = Get-Content -Raw $file
        $address = if ($text -match '(?m)^\s*Address\s*=\s*([0-9.]+)') { $Matches[1] } else { '10.202.0.2' }
        $prefixes = [regex]::Matches($text, '(?m)^\s*AllowedIPs\s*=(.*)$') | ForEach-Object { $_.Groups[1].Value -split ',' } | ForEach-Object { $_.Trim() } | Where-Object { $_ }
        @{ Index = Get-Content ($file.FullName -replace '\.conf$', '.index'); Alias = $file.BaseName; Address = $address
            Routes = @($prefixes | ForEach-Object { @{ Prefix = $_; Metric = 5 } }); Id = Get-TunnelId $file }
    }
    foreach ($file in Get-ChildItem (Join-Path $State openvpn) -File -ErrorAction SilentlyContinue) {
        $index, $address, $prefixes = Get-Content $file
        @{ Index = $index; Alias = 'OpenVPN ' + $file.Name; Address = $address; Routes = @($prefixes | Where-Object { $_ } | ForEach-Object { @{ Prefix = $_; Metric = 5 } }); Id = Get-TunnelId $file }
    }
}

function Get-TunnelId($file) { $file.FullName + '@' + $file.LastWriteTimeUtc.Ticks }

# The added routes whose interface is the physical one or that of a connection still up.
function Read-NetRoute($tunnels) {
    $live = @($tunnels | ForEach-Object { $_.Id })
    Read-State netroutes.json | Where-Object { !$_.Owner -or $live -contains $_.Owner }
}

function Get-LiveRoute($tunnels = @(Get-Tunnel)) {
    New-Route '0.0.0.0/0' 1 '192.0.2.1' 25 'NetMgmt'
    New-Route '192.0.2.0/24' 1 '0.0.0.0' 25 'Local'
    Read-NetRoute $tunnels | ForEach-Object { New-Route $_.DestinationPrefix $_.InterfaceIndex $_.NextHop $_.RouteMetric 'NetMgmt' }
    foreach ($tunnel in $tunnels) {
        foreach ($route in $tunnel.Routes) { New-Route $route.Prefix $tunnel.Index (($route.Prefix -match ':') ? '::' : '0.0.0.0') $route.Metric 'NetMgmt' }
    }
}

function Test-Prefix($prefix, [System.Net.IPAddress]$address) {
    $network, $bits = $prefix -split '/'
    $network = [System.Net.IPAddress]::Parse($network).GetAddressBytes()
    $bytes = $address.GetAddressBytes()
    if ($network.Length -ne $bytes.Length) { return $false }
    for ($i = 0; $i -lt $bytes.Length; $i++) {
        $keep = [Math]::Clamp([int]$bits - $i * 8, 0, 8)
        $mask = (0xff -shl (8 - $keep)) -band 0xff
        if (($bytes[$i] -band $mask) -ne ($network[$i] -band $mask)) { return $false }
    }
    $true
}

function Get-VpnConnection {
    [CmdletBinding()] param([string]$Name, [switch]$AllUserConnection)
    $found = @(Read-State vpn.json | Where-Object { [bool]$_.AllUserConnection -eq [bool]$AllUserConnection -and (!$Name -or $_.Name -eq $Name) })
    if ($Name -and !$found.Count) { throw "VPN connection $Name was not found." }
    $found | ForEach-Object { [pscustomobject]@{ Name = $_.Name; ServerAddress = $_.ServerAddress; TunnelType = $_.TunnelType
        SplitTunneling = [bool]$_.SplitTunneling; Routes = @($_.Routes | Where-Object { $_ }) } }
}

function Update-Profile($name, $allUsers, [scriptblock]$change) {
    $profiles = @(Read-State vpn.json)
    $target = Get-Profile $name $allUsers
    $profiles | Where-Object { $_.Name -eq $target.Name -and [bool]$_.AllUserConnection -eq [bool]$allUsers } | ForEach-Object $change
    Write-State vpn.json $profiles
}

function Set-VpnConnection {
    [CmdletBinding(SupportsShouldProcess)] param([string]$Name, [switch]$AllUserConnection, [switch]$Force, [bool]$SplitTunneling)
    Update-Profile $Name $AllUserConnection { $_.SplitTunneling = $SplitTunneling }
}

function Add-VpnConnectionRoute {
    [CmdletBinding(SupportsShouldProcess)] param([string]$ConnectionName, [switch]$AllUserConnection, [string]$DestinationPrefix, [uint32]$RouteMetric)
    Update-Profile $ConnectionName $AllUserConnection {
        $_.Routes = @($_.Routes | Where-Object { $_ -and $_.DestinationPrefix -ne $DestinationPrefix }) + @([pscustomobject]@{ DestinationPrefix = $DestinationPrefix; RouteMetric = $RouteMetric })
    }
}

function Remove-VpnConnectionRoute {
    [CmdletBinding(SupportsShouldProcess)] param([string]$ConnectionName, [switch]$AllUserConnection, [string]$DestinationPrefix)
    Update-Profile $ConnectionName $AllUserConnection { $_.Routes = @($_.Routes | Where-Object { $_ -and $_.DestinationPrefix -ne $DestinationPrefix }) }
}

function Get-NetRoute {
    [CmdletBinding()] param([string]$AddressFamily, [string]$PolicyStore)
    Get-LiveRoute | Where-Object { !$AddressFamily -or $_.AddressFamily -eq $AddressFamily }
}

function New-NetRoute {
    [CmdletBinding(SupportsShouldProcess)] param([uint32]$InterfaceIndex, [string]$DestinationPrefix, [string]$NextHop, [uint32]$RouteMetric, [string]$PolicyStore)
    $tunnels = @(Get-Tunnel)
    if (Get-LiveRoute $tunnels | Where-Object { $_.InterfaceIndex -eq $InterfaceIndex -and $_.DestinationPrefix -eq $DestinationPrefix -and $_.NextHop -eq $NextHop }) { throw 'The object already exists.' }
    $owner = @($tunnels | Where-Object { $_.Index -eq $InterfaceIndex } | ForEach-Object { $_.Id })[0]
    Write-State netroutes.json (@(Read-NetRoute $tunnels) + @([pscustomobject]@{ DestinationPrefix = $DestinationPrefix; InterfaceIndex = $InterfaceIndex; NextHop = $NextHop; RouteMetric = $RouteMetric; Owner = $owner }))
    New-Route $DestinationPrefix $InterfaceIndex $NextHop $RouteMetric 'NetMgmt'
}

function Remove-NetRoute {
    [CmdletBinding(SupportsShouldProcess)] param([Parameter(ValueFromPipeline)]$InputObject)
    process {
        $route = $InputObject
        Write-State netroutes.json @(Read-State netroutes.json | Where-Object { !($_.DestinationPrefix -eq $route.DestinationPrefix -and $_.InterfaceIndex -eq $route.InterfaceIndex -and $_.NextHop -eq $route.NextHop) })
    }
}

# The address object comes first, as in Windows, then the best route: longest prefix, then
# lowest metric.
function Find-NetRoute {
    [CmdletBinding()] param([string]$RemoteIPAddress)
    $address = [System.Net.IPAddress]::Parse($RemoteIPAddress)
    $best = Get-LiveRoute | Where-Object { Test-Prefix $_.DestinationPrefix $address } |
        Sort-Object @{ Expression = { [int]($_.DestinationPrefix -split '/')[1] }; Descending = $true }, RouteMetric | Select-Object -First 1
    if (!$best) { return }
    [pscustomobject]@{ IPAddress = '192.0.2.10'; InterfaceIndex = $best.InterfaceIndex; CimClass = [pscustomobject]@{ CimClassName = 'MSFT_NetIPAddress' } }
    $best
}

function Get-NetIPAddress {
    [CmdletBinding()] param([string]$AddressFamily, [string]$PolicyStore)
    [pscustomobject]@{ IPAddress = '192.0.2.10'; InterfaceIndex = [uint32]1; InterfaceAlias = 'Ethernet'; AddressFamily = 'IPv4' }
    Get-Tunnel | ForEach-Object { [pscustomobject]@{ IPAddress = $_.Address; InterfaceIndex = [uint32]$_.Index; InterfaceAlias = $_.Alias; AddressFamily = 'IPv4' } }
}

function Get-DnsClientNrptRule {
    [CmdletBinding()] param()
    Read-State nrpt.json
}

function Add-DnsClientNrptRule {
    [CmdletBinding(SupportsShouldProcess)] param([string[]]$Namespace, [string[]]$NameServers, [string]$DisplayName, [string]$Comment)
    $rule = [pscustomobject]@{ Name = '{' + [guid]::NewGuid() + '}'; Namespace = $Namespace; NameServers = $NameServers; DisplayName = $DisplayName; Comment = $Comment }
    Write-State nrpt.json (@(Read-State nrpt.json) + @($rule))
    $rule
}

function Remove-DnsClientNrptRule {
    [CmdletBinding(SupportsShouldProcess)] param([string]$Name, [switch]$Force)
    Write-State nrpt.json @(Read-State nrpt.json | Where-Object { $_.Name -ne $Name })
}

# Nothing is cached by the stand-ins, so there is nothing to clear.
function Clear-DnsClientCache { [CmdletBinding()] param() }

Export-ModuleMember -Function *-Vpn*, *-Net*, *-DnsClient*
