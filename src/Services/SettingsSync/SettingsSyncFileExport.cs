/*
 * Pairs the exported file bytes with the names of documents left out.
 */
namespace Galvolia.Api.Services.SettingsSync;

internal sealed record SettingsSyncFileExport(byte[] Content, IReadOnlyList<string> LeftOut);
