/*
 * Gives each test a new temporary state folder and points process-wide environment variables at it
 * and at the stubs folder, which is why the assembly disables test parallelization. Windows seeds
 * profiles, accounts and a phonebook there before running discovery, and the other members supply
 * canned logins, failing prompts and files.
 */
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VpnDesk.Tests;

/// <summary>
/// Points the program at the stand-ins in stubs/ and gives each test a fresh state folder with
/// the Windows VPN profiles, their phonebook entries and the accounts of the stand-in servers.
/// </summary>
static class StandIns
{
    /// <summary>
    /// Climbs five folders up from the build output folder to reach the stubs folder.
    /// </summary>
    public static string Stubs { get; } = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
    public static string State { get; private set; } = "";

    public static void Reset()
    {
        State = Path.Combine(Path.GetTempPath(), "vpndesk-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(State);
        Environment.SetEnvironmentVariable("VPNDESK_STUB_STATE", State);
        Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(Stubs, "Windows"));
        Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(Stubs, "ProgramFiles"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(State, "AppData"));
        // Directory.Delete throws on a missing folder, hence the check; File.Delete needs none.
        if (Directory.Exists(LocalFiles.Sessions)) Directory.Delete(LocalFiles.Sessions, true);
        File.Delete(LocalFiles.Prefs);
    }

    /// <summary>
    /// Each profile's account is alice / secret. Returns the profiles as the program discovers
    /// them.
    /// </summary>
    public static async Task<Profile[]> Windows(params (string Name, bool Split, string[] Routes)[] profiles)
    {
        Reset();
        // Written into the folder that VPNDESK_STUB_STATE names. Every profile shares one server
        // and tunnel type and differs only in split tunneling and routes.
        File.WriteAllText(Path.Combine(State, "vpn.json"), JsonSerializer.Serialize(profiles.Select(p => new
        {
            p.Name, ServerAddress = "vpn.example.com", TunnelType = "Ikev2", AllUserConnection = false, SplitTunneling = p.Split,
            Routes = p.Routes.Select(route => new { DestinationPrefix = route, RouteMetric = 1 })
        })));
        Account(profiles.Select(p => p.Name).ToArray());
        var phonebook = WindowsVpn.Phonebook(new Profile("", "", Backend.Windows, "", ""));
        Directory.CreateDirectory(Path.GetDirectoryName(phonebook)!);
        // Each profile becomes a bracketed section holding its phone number, followed by a blank
        // line.
        File.WriteAllLines(phonebook, profiles.SelectMany(p => new[] { "[" + p.Name + "]", "PhoneNumber=vpn.example.com", "" }));
        var found = await WindowsVpn.Discover();
        Assert.Empty(found.Issues);
        // Returns the profiles in argument order; Single fails if a name is missing or found
        // twice.
        return [.. profiles.Select(p => found.Profiles.Single(profile => profile.Name == p.Name))];
    }

    /// <summary>
    /// Appends tab-separated name, user and password lines, so repeated calls add accounts.
    /// </summary>
    public static void Account(params string[] names) =>
        File.AppendAllLines(Path.Combine(State, "accounts"), names.Select(name => name + "\talice\tsecret"));

    public static Task<Login?> Alice(string name, string user) => Task.FromResult<Login?>(new Login("alice", "secret", false));

    /// <summary>
    /// Throws, so any unexpected credential prompt fails the test.
    /// </summary>
    public static Task<(string Username, string Password)?> NoPrompt(string name, bool askUser, bool retry) =>
        throw new InvalidOperationException("Unexpected prompt");

    public static Task<Login?> NoWindowsPrompt(string name, string user) => throw new InvalidOperationException("Unexpected prompt");

    public static string WriteFile(string name, string text)
    {
        var path = Path.Combine(State, name);
        File.WriteAllText(path, text);
        return path;
    }
}
