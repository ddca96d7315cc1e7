/*
 * Builds the service's nested stop exception, keeping the stop reason both in its message and in
 * Reason.
 */
namespace Galvolia.Api.Services.SettingsSync;

internal sealed partial class SettingsSyncService
{
    private sealed partial class SettingsSyncStoppedException
    {
        public SettingsSyncStoppedException(SettingsSyncStopReason reason)
            : base($"Settings sync stopped: {reason}.")
        {
            Reason = reason;
        }
    }
}
