/*
 * Turns VPN routing preferences into a versioned transfer record and back. Export pairs each
 * stored options entry with the live profile of the same Id. Read checks the file's size, version
 * and required fields before anything is applied. Apply builds a fresh Preferences object rather
 * than editing the current one. It links each file entry to an available profile by Id, or by a
 * name that is unique on both sides, re-parses its options as manual input, and counts the entries
 * it matched and skipped.
 */
namespace VpnDesk;

/// <summary>Параметры одного профиля в файле переноса.</summary>
sealed record TransferProfile(string Id, string? Name, Backend Backend, Options Options);

/// <summary>Формат переноса: только настройки, без учётных данных и состояния окна.</summary>
sealed record SettingsTransfer(
    int Version,
    bool AutoReconnect,
    bool LogEnabled,
    TransferProfile[] Profiles)
{
    const int FormatVersion = 1;
    const long MaxFileSize = 4 * 1024 * 1024;

    /// <summary>Снимает из памяти параметры уже связанных профилей.</summary>
    public static SettingsTransfer Export(Preferences preferences, IEnumerable<Profile> profiles)
    {
        // ToDictionary throws if two live profiles share an Id, and the Ordinal comparer treats
        // Ids that differ only in case as distinct.
        var known = profiles.ToDictionary(profile => profile.Id, StringComparer.Ordinal);
        var exported = preferences.Profiles.Select(entry =>
        {
            // An options entry whose Id has no live profile is still exported, with a null name
            // and the Windows backend as default.
            var profile = known.GetValueOrDefault(entry.Key);
            return new TransferProfile(
                entry.Key,
                profile?.Native == false ? profile.Name : null,
                profile?.Backend ?? Backend.Windows,
                entry.Value);
        });
        return new SettingsTransfer(
            FormatVersion,
            preferences.Settings.AutoReconnect,
            preferences.Settings.LogEnabled,
            exported.ToArray());
    }

    public static SettingsTransfer Read(string path)
    {
        // The size check comes before deserializing, and FileInfo.Length throws if the path does
        // not exist.
        if (new FileInfo(path).Length > MaxFileSize)
            throw new InvalidDataException("Файл настроек превышает 4 МБ.");
        var transfer = LocalFiles.Read<SettingsTransfer>(path);
        // A null result also fails here, because null?.Version is null and so differs from
        // FormatVersion. Enum.IsDefined rejects numeric enum values that JSON can carry but the
        // enums do not define.
        if (transfer?.Version != FormatVersion || transfer.Profiles == null
            || transfer.Profiles.Any(item => item == null
               || string.IsNullOrWhiteSpace(item.Id)
               || !Enum.IsDefined(item.Backend)
               || item.Options == null
               || !Enum.IsDefined(item.Options.Mode)))
            throw new InvalidDataException("Файл переноса настроек VPN Desk не распознан.");
        return transfer;
    }

    /// <summary>Создаёт новую версию настроек. Явные имена связывает только однозначное попадание.</summary>
    public Preferences Apply(
        Preferences current,
        Profile[] available,
        out int matched,
        out int skipped)
    {
        // The options dictionary is copied, so the caller's current preferences stay unchanged
        // even if a later entry throws.
        var applied = new Preferences
        {
            Imported = current.Imported,
            Profiles = new Dictionary<string, Options>(current.Profiles, StringComparer.Ordinal),
            Settings = current.Settings with
            {
                AutoReconnect = AutoReconnect,
                LogEnabled = LogEnabled,
            },
        };
        matched = 0;
        skipped = 0;
        // Tracks profile Ids already assigned, so two file entries that resolve to one profile
        // throw instead of the later one silently winning.
        var consumed = new HashSet<string>(StringComparer.Ordinal);
        var currentById = available.ToDictionary(profile => profile.Id, StringComparer.Ordinal);
        // Both lookups key on backend plus the upper-invariant name, so matching ignores case. For
        // example, "Office" and "OFFICE" under one backend count as 2, and neither is linked by
        // name.
        var exportedNames = Profiles.Where(item => item.Name != null)
            .ToLookup(item => (item.Backend, item.Name!.ToUpperInvariant()));
        var importedNames = available.Where(profile => !profile.Native)
            .ToLookup(profile => (profile.Backend, profile.Name.ToUpperInvariant()));
        foreach (var item in Profiles)
        {
            var profile = currentById.GetValueOrDefault(item.Id);
            // The name fallback runs only when the Id is unknown and the entry is not for the
            // Windows backend.
            if (profile == null && item.Name != null && item.Backend != Backend.Windows)
            {
                // Явное имя связывает профиль лишь при однозначном совпадении
                // и в файле, и среди доступных профилей.
                var key = (item.Backend, item.Name.ToUpperInvariant());
                var candidates = importedNames[key];
                if (exportedNames[key].Count() == 1 && candidates.Count() == 1)
                    profile = candidates.Single();
            }
            // An Id match with a different backend is skipped as well, not forced onto the
            // profile.
            if (profile == null || profile.Backend != item.Backend)
            {
                skipped++;
                continue;
            }
            if (!consumed.Add(profile.Id))
                throw new InvalidDataException("В файле переноса есть повторяющиеся настройки одного профиля.");
            var imported = item.Options;
            // Текст воспроизводит ручной ввод.
            var options = Options.Parse(
                imported.Mode,
                string.Join("\n", imported.Routes),
                imported.Domain ?? "",
                string.Join(" ", imported.Dns),
                imported.Gateway ?? "");
            // This check runs after Parse, so it sees the parsed options' HasCustomGateways rather
            // than the raw gateway text.
            if (!profile.Native && options.HasCustomGateways)
                throw new InvalidDataException("Явные шлюзы доступны только для профилей VPN Windows.");
            applied.Profiles[profile.Id] = options;
            matched++;
        }
        return applied;
    }
}
