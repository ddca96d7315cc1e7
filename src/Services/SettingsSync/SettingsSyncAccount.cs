namespace Galvolia.Api.Services.SettingsSync;

/// <summary>
/// The account that settings sync is set up for.
/// </summary>
internal sealed record SettingsSyncAccount(string Id, ISettingsSyncServer Server);
