/*
 * Tells subscribers the configuration's current UI culture after a synced value has changed it.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Galvolia.Api.Services.SettingsSync;

internal sealed partial class SettingsSyncService
{
    public event EventHandler<CultureInfo>? UICultureChangedBySync;

    private void RaiseUICultureChanged()
        => UICultureChangedBySync?.Invoke(this, _configuration.ViewConfig.UICulture.Value);
}
