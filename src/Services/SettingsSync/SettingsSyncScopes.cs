/*
 * Which settings sync, and in which scope: the settings of GlobalConfiguration listed here, by
 * their "Section.Member" key. A shared setting has one value for the account that an environment
 * may override; an own-environment setting is kept per environment only.
 */
using Galvolia.Configuration;

namespace Galvolia.Api.Services.SettingsSync;

internal static class SettingsSyncScopes
{
    private static readonly Dictionary<string, SettingSyncScope> s_keys = new(StringComparer.Ordinal)
    {
        ["View.UICulture"] = SettingSyncScope.All,
        ["View.Theme"] = SettingSyncScope.All,
        ["Editor.AutoSave"] = SettingSyncScope.All,
        ["Editor.FontSize"] = SettingSyncScope.OwnEnvironmentOnly,
    };

    public static bool IsSynced(string key, out SettingSyncScope scope) => s_keys.TryGetValue(key, out scope);

    public static bool IsShared(string key) => IsSynced(key, out SettingSyncScope scope) && scope == SettingSyncScope.All;

    public static bool IsOwnEnvironmentOnly(string key) =>
        IsSynced(key, out SettingSyncScope scope) && scope == SettingSyncScope.OwnEnvironmentOnly;
}
