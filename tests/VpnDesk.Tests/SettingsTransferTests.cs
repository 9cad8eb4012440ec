/*
 * Checks SettingsTransfer. Export writes the settings and per-profile options, Read validates a
 * file, and Apply links its entries to the current profiles by id or by name. Apply returns new
 * preferences together with matched and skipped counts.
 */
namespace VpnDesk.Tests;

public class SettingsTransferTests
{
    static readonly Profile Office = new("ras-1", "Office", Backend.Windows, "vpn.example.com", "Ikev2");
    static readonly Profile Home = new("wg-1", "Home", Backend.WireGuard, "home.conf", "WireGuard");

    [Fact]
    public void ExportWritesOptionsThatReadAndApplyBringBack()
    {
        StandIns.Reset();
        var preferences = new Preferences { Settings = new AppSettings(false, true, "") };
        preferences.Profiles[Office.Id] = Options.Parse(Routing.Split, "10.1.0.0/16 via 192.168.1.1", "corp.example", "10.1.0.53");
        preferences.Profiles[Home.Id] = Options.Parse(Routing.Full, "", "", "");
        var path = Path.Combine(StandIns.State, "export.json");
        LocalFiles.Write(path, SettingsTransfer.Export(preferences, [Office, Home]));

        // The WireGuard profile was imported again under a new id: its unique name links it.
        var again = Home with { Id = "wg-2" };
        // Office links by its unchanged id and the re-imported Home by its name, so both count as
        // matched and none are skipped.
        var applied = SettingsTransfer.Read(path).Apply(new Preferences(), [Office, again], out var matched, out var skipped);
        Assert.Equal((2, 0), (matched, skipped));
        var office = applied.Profiles[Office.Id];
        // The gateway stays null, while the via part survives inside the route text.
        Assert.Equal((Routing.Split, "corp.example", (string?)null), (office.Mode, office.Domain, office.Gateway));
        Assert.Equal(["10.1.0.0/16 via 192.168.1.1"], office.Routes);
        Assert.Equal(["10.1.0.53"], office.Dns);
        Assert.Equal(Routing.Full, applied.Profiles["wg-2"].Mode);
        // The application settings come across along with the profile options.
        Assert.Equal(new AppSettings(false, true, ""), applied.Settings);
    }

    [Fact]
    public void ApplySkipsUnknownOrOtherBackendAndRefusesTwoEntriesForOneProfile()
    {
        var options = new Options();
        // An unknown id and an id whose backend differs from Office's are skipped, as are the two
        // WireGuard entries that carry only names.
        var transfer = new SettingsTransfer(1, true, false, [
            new TransferProfile("missing", null, Backend.Windows, options),
            new TransferProfile(Office.Id, null, Backend.OpenVpn, options),
            new TransferProfile("wg-old", "HOME", Backend.WireGuard, options),
            new TransferProfile("wg-older", "home", Backend.WireGuard, options)]);
        var current = new Preferences();
        var applied = transfer.Apply(current, [Office, Home], out var matched, out var skipped);
        // Two file entries with one name are ambiguous, so neither links by name.
        Assert.Equal((0, 4), (matched, skipped));
        Assert.Empty(applied.Profiles);

        // One entry by id and one by name both reach Home, which throws instead of being skipped.
        var twice = transfer with { Profiles = [new TransferProfile(Home.Id, null, Backend.WireGuard, options), new TransferProfile("wg-old", "Home", Backend.WireGuard, options)] };
        Assert.Throws<InvalidDataException>(() => twice.Apply(current, [Home], out _, out _));
        // An entry whose options carry a Gateway is refused for Home.
        var gateway = transfer with { Profiles = [new TransferProfile(Home.Id, null, Backend.WireGuard, new Options(Routing.Split, ["10.1.0.0/16"], "", null, "192.168.1.1"))] };
        Assert.Throws<InvalidDataException>(() => gateway.Apply(current, [Home], out _, out _));
        // The preferences passed to Apply stay empty after all three calls.
        Assert.Empty(current.Profiles);
    }

    /// <summary>
    /// Each file must be refused: an unknown version, a missing profile list, a blank id, backend 7
    /// and mode 9.
    /// </summary>
    [Theory]
    [InlineData("""{"version":2,"profiles":[]}""")]
    [InlineData("""{"version":1}""")]
    [InlineData("""{"version":1,"profiles":[{"id":" ","backend":"Windows","options":{}}]}""")]
    [InlineData("""{"version":1,"profiles":[{"id":"a","backend":7,"options":{}}]}""")]
    [InlineData("""{"version":1,"profiles":[{"id":"a","backend":"Windows","options":{"mode":9}}]}""")]
    public void ReadRefusesUnknownFiles(string json)
    {
        StandIns.Reset();
        Assert.Throws<InvalidDataException>(() => SettingsTransfer.Read(StandIns.WriteFile("transfer.json", json)));
    }
}
