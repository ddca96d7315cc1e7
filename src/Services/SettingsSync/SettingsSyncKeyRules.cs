/*
 * Decides whether a settings key is synced and in which scope; checks on outbox entries use only
 * the entry's key unless overridden.
 */
using Galvolia.Configuration;

namespace Galvolia.Api.Services.SettingsSync;

internal abstract class SettingsSyncKeyRules
{
    public abstract bool IsSynced(string key, out SettingSyncScope scope);

    public virtual bool IsSynced(SettingsSyncOutboxEntry entry, out SettingSyncScope scope)
    {
        return IsSynced(entry.Key, out scope);
    }

    public virtual bool CanWriteForOtherEnvironments(string key) => false;
}
