namespace Galvolia.Api.Services.SettingsSync;

/// <summary>
/// 설정 동기화가 설정된 계정.
/// </summary>
internal sealed record SettingsSyncAccount(string Id, ISettingsSyncServer Server);
