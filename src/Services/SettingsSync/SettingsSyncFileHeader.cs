namespace Galvolia.Api.Services.SettingsSync;

/// Header of an exported settings file; ExportedAt may be missing.
internal sealed record SettingsSyncFileHeader(
    string GalvoliaVersion,
    DateTimeOffset? ExportedAt,
    string EnvironmentId,
    string EnvironmentName,
    string Os);
