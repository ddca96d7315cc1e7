/*
 * Reads the installed packages for this environment's entry and keeps, per account, the suggested
 * package names already known.
 */
using Microsoft.Extensions.Logging;

using Nito.AsyncEx;

namespace Galvolia.Api.Services.SettingsSync;

internal sealed partial class SettingsSyncService
{
    public event EventHandler<IReadOnlyList<string>>? PackagesSuggested;

    private IReadOnlyList<SettingsSyncEnvironmentPackage>? InstalledPackages()
    {
        try
        {
            // Null when there is no package source or reading fails.
            return _packages?.GetInstalled();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not read the installed packages for settings sync.");
            return null;
        }
    }

    /// <param name="file">Loaded and saved by the caller.</param>
    /// <returns>The names that were not known before.</returns>
    private static string[] Remember(SettingsSyncSuggestedPackagesFile file, string accountId, IEnumerable<string> names)
    {
        // Example: known ["A"] and names ["b", "a", "C"] give ["b", "C"], since names compare
        // ignoring case; these are then added to the account's list.
        string[] appeared = Unknown(file, accountId, names).Order(StringComparer.OrdinalIgnoreCase).ToArray();
        if (appeared.Length == 0)
            return [];

        if (!file.Accounts.TryGetValue(accountId, out List<string>? known))
            file.Accounts[accountId] = known = [];

        known.AddRange(appeared);
        return appeared;
    }

    private static string[] Unknown(
        SettingsSyncSuggestedPackagesFile file, string accountId, IEnumerable<string> names)
    {
        HashSet<string> known = new(
            file.Accounts.GetValueOrDefault(accountId) ?? [],
            StringComparer.OrdinalIgnoreCase);

        // Names are checked only against the account's known list, not against each other.
        return names.Where(name => !known.Contains(name)).ToArray();
    }

    /// <summary>
    /// The environments were read, so the package suggestions are due.
    /// </summary>
    private void OnEnvironmentsRead()
    {
        lock (_gate) { _suggestionsDue = true; }
    }
}
