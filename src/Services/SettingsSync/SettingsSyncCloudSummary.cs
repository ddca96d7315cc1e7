/*
 * Lists the cloud's documents and tells whether any exist or one matches by exact, case-sensitive
 * name.
 */
namespace Galvolia.Api.Services.SettingsSync;

internal sealed record SettingsSyncCloudSummary(IReadOnlyList<SettingsSyncDocumentInfo> Documents)
{
    public bool HasData => Documents.Count > 0;

    public bool Contains(string document)
    {
        return Documents.Any(info => info.Name == document);
    }
}
