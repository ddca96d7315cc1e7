/*
 * Holds a validated import: its file header, the import context, each recognized document paired
 * with its JSON content, and the names of skipped documents. Documents derives its names from
 * those pairs, while the result record reports which names were imported or failed, along with an
 * optional UI culture.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Galvolia.Api.Services.SettingsSync;

internal sealed class SettingsSyncFileImport
{
    internal SettingsSyncFileImport(
        SettingsSyncFileHeader header,
        SettingsSyncFileImportContext context,
        IReadOnlyList<(SettingsSyncDocument Document, JsonObject Content)> parts,
        IReadOnlyList<string> skipped)
    {
        Header = header;
        Context = context;
        Parts = parts;
        Skipped = skipped;
    }

    public SettingsSyncFileHeader Header { get; }

    public SettingsSyncFileImportContext Context { get; }

    public IReadOnlyList<string> Documents
    {
        get
        {
            // Builds a new list on every read, so callers get a snapshot of part names in part
            // order, with any duplicates kept.
            var names = new List<string>();
            names.AddRange(Parts.Select(part => part.Document.Name));

            return names.AsReadOnly();
        }
    }

    // Documents the archive carried that this client does not recognize.
    public IReadOnlyList<string> Skipped { get; }

    /// <summary>
    /// Each part pairs the document that handles it with the JSON content read for it.
    /// </summary>
    internal IReadOnlyList<(SettingsSyncDocument Document, JsonObject Content)> Parts { get; }
}

internal sealed record SettingsSyncFileImportResult(
    IReadOnlyList<string> Imported,
    IReadOnlyList<string> Failed,
    CultureInfo? UICulture);
