/*
 * Holds the persisted state: imported profiles, per-profile options keyed ordinally by profile Id,
 * and app settings. It is serialized through a source-generated JSON context with web defaults and
 * enum names written as strings.
 */
namespace VpnDesk;

using System.Text.Json;
using System.Text.Json.Serialization;

sealed class Preferences {
    public List<Profile> Imported { get; set; } = [];
    public Dictionary<string, Options> Profiles { get; set; } = new(StringComparer.Ordinal);
    public AppSettings Settings { get; set; } = new(true, false, "");
    /// <summary>
    /// A profile with no stored entry gets fresh Original-routing options. These are not added to
    /// Profiles, so they are not saved unless the caller stores them.
    /// </summary>
    public Options For(Profile p) => Profiles.GetValueOrDefault(p.Id) ?? new Options(Routing.Original, null, "", null, null);
}
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, WriteIndented = true, UseStringEnumConverter = true, DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
[JsonSerializable(typeof(Preferences))]
[JsonSerializable(typeof(Options), TypeInfoPropertyName = "ProfileOptions")]
partial class PreferencesJsonContext : JsonSerializerContext;
