/*
 * Runs one WireGuard profile end to end through the main window. It imports a config with split
 * routing and logging enabled, connects, polls until a traffic rate appears, then disconnects
 * everything and checks the written tunnel config and the log.
 */
using System.Windows.Forms;

namespace VpnDesk.Tests;

public class StartTests
{
    [Fact]
    public async Task ImportedWireGuardProfileConnectsFromTheWindowThePollShowsItsRateAndDisconnectAllLogsIt()
    {
        StandIns.Reset();
        var source = StandIns.WriteFile("home.conf", "[Interface]\nAddress = 10.9.0.2/32\n[Peer]\nPublicKey = peer=\nAllowedIPs = 0.0.0.0/0\n");
        var home = new Profile("wg-1", "home", Backend.WireGuard, source, "WireGuard");
        var preferences = new Preferences();
        preferences.Imported.Add(home);
        preferences.Profiles[home.Id] = Options.Parse(Routing.Split, "10.9.0.0/24", "", "");
        preferences.Settings = new AppSettings(LogEnabled: true, LogFile: Path.Combine(StandIns.State, "VpnDesk.log"));
        LocalFiles.Write(LocalFiles.Prefs, preferences);
        // Without a message loop here, continuations must not be posted to the window's thread.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        using var window = new MainWindow();

        await window.ConnectProfile(home);
        Assert.Contains("AllowedIPs = 10.9.0.0/24", File.ReadAllText(Path.Combine(StandIns.State, "wireguard", home.TunnelName + ".conf")));
        // A rate needs more than one sample, so this polls up to six times, a second apart, before
        // giving up.
        for (var poll = 0; poll < 6 && window.TrayConnections().Single().ReadRate() is null; poll++)
        {
            await window.Poll();
            await Task.Delay(1000);
        }
        var connection = Assert.Single(window.TrayConnections());
        Assert.Equal("home", connection.Name);
        Assert.True(connection.ReadRate() is { Receive: > 0 });

        await window.DisconnectAll();
        // Disconnecting removes the generated tunnel config, and the last log line names the
        // profile in brackets.
        Assert.False(File.Exists(Path.Combine(StandIns.State, "wireguard", home.TunnelName + ".conf")));
        Assert.EndsWith("[home] Отключено", File.ReadAllLines(preferences.Settings.LogFile).Last());
    }
}
