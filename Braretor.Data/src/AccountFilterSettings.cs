/*
 * Keeps, per report key, a set of account ids to leave out of reports, stored in the settings
 * repository as one comma-separated string of Guids. IncludedIds turns that set into the ids a
 * report should count, or into null when nothing is excluded.
 */
namespace Braretor.Data;

using Braretor.Core.Model;

/// <summary>Какие счета учитывать в отчётах — настройка книги, а не Desktop.</summary>
public sealed class AccountFilterSettings
{
    private readonly SettingsRepository settings;

    public const string CategoryKey = "report.category.excluded_accounts";
    public const string NetWorthKey = "report.networth.excluded_accounts";

    public AccountFilterSettings(SettingsRepository settings) { this.settings = settings; }

    /// <summary>Исключённые счета. Корявый Guid просто выпадает.</summary>
    public HashSet<Guid> GetExcluded(string key)
    {
        var raw = settings.Get(key);
        // A missing or empty setting means no account is excluded.
        if (string.IsNullOrEmpty(raw)) return [];

        HashSet<Guid> ids = [];
        // Parts are trimmed and empty parts dropped, so "a, ,b" yields two candidates; any part
        // that does not parse as a Guid is skipped rather than failing the whole read.
        foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (Guid.TryParse(part, out var id)) ids.Add(id);
        return ids;
    }

    public void SetExcluded(string key, IEnumerable<Guid> excluded) =>
        settings.Set(key, string.Join(",", excluded.Select(g => g.ToString("D"))));

    /// <summary>Список id «которые считать»; <c>null</c> — считать все (фильтра нет).</summary>
    public IReadOnlyCollection<Guid>? IncludedIds(IEnumerable<Account> allAccounts, string key)
    {
        var excluded = GetExcluded(key);
        // Returns null, not the full id list, so a caller can skip filtering entirely; a non-empty
        // excluded set always yields a set, even if none of its ids match a current account.
        if (excluded.Count == 0) return null;
        return allAccounts.Select(a => a.Id).Where(id => !excluded.Contains(id)).ToHashSet();
    }
}
