/*
 * Keeps import profiles as one JSON list under a single settings key. Save and Delete each read
 * the whole list, change it and write it back, matching names without regard to case.
 */
using Braretor.Core.Model;

namespace Braretor.Data;

public sealed class ImportProfileStore
{
    private SettingsRepository _settings;

    public const string ProfilesKey = "import.profiles";

    public ImportProfileStore(SettingsRepository settings) { _settings = settings; }

    public List<ImportProfile> GetAll()
    {
        var raw = _settings.Get(ProfilesKey);
        // No stored value gives an empty list, as does JSON that deserializes to null.
        if (raw == null) return new List<ImportProfile>();
        return System.Text.Json.JsonSerializer.Deserialize<List<ImportProfile>>(raw) ?? new List<ImportProfile>();
    }

    public void Save(ImportProfile profile)
    {
        var all = GetAll();
        // Replaces an existing profile of the same name, so saving "CSV" overwrites "csv".
        all.RemoveAll(p => string.Equals(p.Name, profile.Name, StringComparison.OrdinalIgnoreCase));
        all.Add(profile);
        all.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        _settings.Set(ProfilesKey, System.Text.Json.JsonSerializer.Serialize(all));
    }

    public void Delete(string name)
    {
        var all = GetAll();
        // Writes back only when a profile was removed.
        if (all.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) > 0)
            _settings.Set(ProfilesKey, System.Text.Json.JsonSerializer.Serialize(all));
    }
}
