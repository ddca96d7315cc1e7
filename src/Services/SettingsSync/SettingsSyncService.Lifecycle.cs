/*
 * Exposes the edit scope that OnLocalChanged reads once per batch of changes to record them under.
 */
using System.Text.Json.Nodes;

using Microsoft.Extensions.Logging;

using Nito.AsyncEx;

namespace Galvolia.Api.Services.SettingsSync;

internal sealed partial class SettingsSyncService
{
    // Read and written without a lock; the field is volatile.
    public SettingsSyncEditScope EditScope
    {
        get => _editScope;
        set => _editScope = value;
    }
}
