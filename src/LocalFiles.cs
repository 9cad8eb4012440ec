/*
 * Places and reads the files the program keeps beside itself: the preferences, the global
 * recovery journal and one session folder per connected profile. All JSON goes through one setup:
 * the options of PreferencesJsonContext (web defaults, enum names, indented), with reflection for
 * the types that the context does not list.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace VpnDesk;

internal static class LocalFiles
{
    static readonly JsonSerializerOptions Json = new(PreferencesJsonContext.Default.Options)
    {
        TypeInfoResolver = JsonTypeInfoResolver.Combine(PreferencesJsonContext.Default, new DefaultJsonTypeInfoResolver())
    };

    public static string Prefs => Path.Combine(AppContext.BaseDirectory, "VpnDesk.json");
    public static string Recovery => Path.Combine(AppContext.BaseDirectory, "recovery.json");
    public static string Sessions => Path.Combine(AppContext.BaseDirectory, "Sessions");
    public static string SessionDirectory(Profile p) => Path.Combine(Sessions, p.Id);

    /// <summary>
    /// A missing file gives null, so callers can tell "never written" from a broken file, which
    /// throws.
    /// </summary>
    public static T? Read<T>(string path) where T : class =>
        File.Exists(path) ? Deserialize<T>(File.ReadAllText(path)) : null;

    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Json));
    }

    /// <summary>
    /// Empty or blank text, such as a script that printed nothing, gives null.
    /// </summary>
    public static T? Deserialize<T>(string json) where T : class =>
        string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<T>(json, Json);
}

/// <summary>
/// .NET Framework lacks Path.IsPathFullyQualified: a rooted path on Unix, a drive or UNC path on
/// Windows.
/// </summary>
static class PathFullyQualified
{
    extension(Path)
    {
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/")
            : path.Length > 2 && (path[1] == ':' && path[2] is '\\' or '/' || path[0] is '\\' or '/' && path[1] is '\\' or '/');
    }
}
