/*
 * Checks the helpers that work with files: log validation and writing in AppSettings, the JSON
 * preferences in LocalFiles, the configs ProfileConfigs derives for each routing mode, and reading
 * and editing the phonebook in Ras. Each test starts with StandIns.Reset.
 */
namespace VpnDesk.Tests;

public class FilesTests
{
    [Fact]
    public void LogNeedsAFullPathOfItsOwnAndWritesOneLinePerEntry()
    {
        StandIns.Reset();
        // With the second flag set, a relative log path is refused, and so is the preferences
        // file. With the flag clear, the same relative path passes.
        Assert.Throws<ArgumentException>(new AppSettings(true, true, "journal.log").ValidateLog);
        Assert.Throws<ArgumentException>(new AppSettings(true, true, LocalFiles.Prefs).ValidateLog);
        new AppSettings(true, false, "journal.log").ValidateLog();
        var path = Path.Combine(StandIns.State, "journal.log");
        var settings = new AppSettings(true, true, path);
        settings.ValidateLog();
        // The newline in the message becomes a space and the profile name appears in brackets. The
        // entry written with the flag clear adds no line.
        settings.WriteLog("Ошибка:\nнет связи", new Profile("p", "Office", Backend.Windows, "", ""));
        new AppSettings(true, false, path).WriteLog("не пишется");
        var line = Assert.Single(File.ReadAllLines(path));
        Assert.EndsWith("  [Office] Ошибка: нет связи", line);
        Assert.Equal(AppSettings.DefaultLogFile, new AppSettings().LogPath);
    }

    [Fact]
    public void PreferencesRoundTripWithEnumNames()
    {
        StandIns.Reset();
        // Read returns null, rather than throwing, before anything has been written.
        Assert.Null(LocalFiles.Read<Preferences>(LocalFiles.Prefs));
        var preferences = new Preferences { Settings = new AppSettings(false, true, "/var/log/vpn.log") };
        preferences.Imported.Add(new Profile("wg-1", "Home", Backend.WireGuard, "/home.conf", "WireGuard"));
        preferences.Profiles["wg-1"] = Options.Parse(Routing.Split, "10.1.0.0/16", "corp.example", "10.1.0.53");
        LocalFiles.Write(LocalFiles.Prefs, preferences);
        Assert.Contains("\"Split\"", File.ReadAllText(LocalFiles.Prefs));
        var read = LocalFiles.Read<Preferences>(LocalFiles.Prefs)!;
        Assert.Equal(preferences.Imported, read.Imported);
        Assert.Equal(preferences.Settings, read.Settings);
        Assert.Equal(preferences.Profiles["wg-1"].Routes, read.For(preferences.Imported[0]).Routes);
        // A profile with no stored options gets Original mode.
        Assert.Equal(Routing.Original, read.For(new Profile("x", "", Backend.Windows, "", "")).Mode);
    }

    [Fact]
    public void ConfigsFollowTheRoutingMode()
    {
        StandIns.Reset();
        var wireGuard = StandIns.WriteFile("home.conf", "[Interface]\nAddress = 10.9.0.2/32\n[Peer]\nPublicKey = key=\nAllowedIPs = 10.9.0.0/24\n");
        var openVpn = StandIns.WriteFile("office.ovpn", "client\nremote vpn.example.net 1194\n");
        var split = Options.Parse(Routing.Split, "10.1.0.0/16, fd00::/64", "", "");
        // In Original mode each source file comes back unchanged.
        Assert.Equal(File.ReadAllText(wireGuard), ProfileConfigs.WireGuard(wireGuard, new Options()));
        Assert.Contains("AllowedIPs = 0.0.0.0/0, ::/0\n", ProfileConfigs.WireGuard(wireGuard, new Options(Routing.Full)));
        Assert.Contains("AllowedIPs = 10.1.0.0/16, fd00::/64\n", ProfileConfigs.WireGuard(wireGuard, split));
        Assert.Equal(File.ReadAllText(openVpn), ProfileConfigs.OpenVpn(openVpn, new Options()));
        Assert.EndsWith("redirect-gateway def1" + Environment.NewLine, ProfileConfigs.OpenVpn(openVpn, new Options(Routing.Full)));
        // Splitting on both \n and \r with empty pieces dropped makes the check independent of
        // line endings. The two skipped lines are the source's client and remote lines.
        var lines = ProfileConfigs.OpenVpn(openVpn, split).Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(["route-nopull", "route 10.1.0.0 255.255.0.0 vpn_gateway", "route-ipv6 fd00::/64"], lines.Skip(2));
    }

    [Fact]
    public void PhonebookEntriesAndTheClassRouteKeyOfOneEntry()
    {
        StandIns.Reset();
        var second = new Profile("p", "Second", Backend.Windows, "", "");
        var phonebook = WindowsVpn.Phonebook(second);
        Directory.CreateDirectory(Path.GetDirectoryName(phonebook)!);
        // The key set under [First] must not count for Second, because Section limits the search
        // to the lines after the matching header, found ignoring case.
        File.WriteAllLines(phonebook, ["[First]", "DisableClassBasedDefaultRoute=1", "", "[second]", "PhoneNumber=b"]);
        // Names come back as written in the headers, case included.
        Assert.Equal(["First", "second"], Ras.EntryNames(phonebook));
        Assert.False(Ras.ClassRouteDisabled(second));
        Ras.ClassRouteDisabled(second, true);
        Assert.True(Ras.ClassRouteDisabled(second));
        Ras.ClassRouteDisabled(second, false);
        // Setting true inserts the key right after the header, and setting false then replaces
        // that same line, leaving [First] untouched.
        Assert.Equal(["[First]", "DisableClassBasedDefaultRoute=1", "", "[second]", "DisableClassBasedDefaultRoute=0", "PhoneNumber=b"], File.ReadAllLines(phonebook));
        // An entry absent from the phonebook throws instead of getting a new section.
        Assert.Throws<InvalidOperationException>(() => Ras.ClassRouteDisabled(second with { Name = "Third" }, true));
    }
}
