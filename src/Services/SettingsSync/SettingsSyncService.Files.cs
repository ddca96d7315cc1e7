/*
 * Exports the documents that can go to a file, and imports such a file in two steps. ExportAsync
 * gathers parts on the window thread and writes them under a header for this environment.
 * ReadImportAsync reads and matches the parts without applying anything, and ImportAsync applies
 * the matched parts on the window thread and records their changes so that sync carries them on.
 */
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;

using Microsoft.Extensions.Logging;

using Nito.AsyncEx;

namespace Galvolia.Api.Services.SettingsSync;

internal sealed partial class SettingsSyncService
{
    /// <summary>
    /// The exchange file's parts come from the documents, taken on the window thread.
    /// </summary>
    public async Task<SettingsSyncFileExport> ExportAsync()
    {
        List<KeyValuePair<string, JsonObject>> parts = [];
        List<string> leftOut = [];
        await _runOnUiThread(() =>
        {
            foreach (SettingsSyncDocument document in _documents)
            {
                // Documents that cannot go to a file are not named as left out.
                if (document is not ISettingsSyncFileDocument file)
                    continue;

                try
                {
                    if (file.ExportToFile() is { } part)
                    {
                        parts.Add(new KeyValuePair<string, JsonObject>(document.Name, part));
                        continue;
                    }
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Could not export {Document} to a file.", document.Name);
                }

                // A document that returned no part or threw is named as left out, and the export
                // goes on.
                leftOut.Add(document.Name);
            }
        }).ConfigureAwait(false);

        SettingsSyncEnvironmentFile environment = EnvironmentSnapshot();
        SettingsSyncFileHeader header = new(_clientVersion, _time.GetUtcNow(),
            environment.Id, environment.Name, environment.Os);

        // The bytes are returned together with the names left out; nothing is written to disk
        // here.
        byte[] bytes = SettingsSyncExportFile.Write(header, parts);
        return new SettingsSyncFileExport(bytes, leftOut);
    }

    /// <summary>
    /// Reads a file without applying anything, because only the window that asks for it knows whether
    /// its contents are worth confirming. Throws <see cref="SettingsSyncFileException"/> for a file that
    /// cannot be taken.
    /// </summary>
    public async Task<SettingsSyncFileImport> ReadImportAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        (SettingsSyncFileHeader header, JsonObject document) = SettingsSyncExportFile.Read(
            await SettingsSyncExportFile.ReadBoundedAsync(stream, cancellationToken).ConfigureAwait(false));

        List<(SettingsSyncDocument Document, JsonObject Part)> targets = [];
        List<string> skipped = [];
        foreach (SettingsSyncDocument candidate in _documents)
        {
            if (!document.TryGetPropertyValue(candidate.Name, out JsonNode? node))
                continue;
            // A document known here that cannot take a file part is skipped, not failed.
            if (candidate is not ISettingsSyncFileDocument)
            {
                skipped.Add(candidate.Name);
                continue;
            }
            // A part that is not an object, or that the document rejects, fails the whole file.
            if (node is not JsonObject part || !((ISettingsSyncFileDocument)candidate).IsFilePart(part))
                throw new SettingsSyncFileException("The settings file holds a part that cannot be read.", SettingsSyncFileError.Malformed);

            targets.Add((candidate, part));
        }

        // Names this build does not know are left alone and named, so that the person who
        // imports the file knows what was not taken.
        skipped.AddRange(document
            .Select(static pair => pair.Key)
            .Where(name => Array.TrueForAll(_documents, document => document.Name != name)));

        SettingsSyncEnvironmentFile local = EnvironmentSnapshot();
        // SameEnvironment needs a non-empty id in the header, and the OS comparison ignores case.
        SettingsSyncFileImportContext context = new(
            SameEnvironment: header.EnvironmentId.Length > 0
                && string.Equals(header.EnvironmentId, local.Id, StringComparison.Ordinal),
            SameOs: string.Equals(header.Os, local.Os, StringComparison.OrdinalIgnoreCase));

        return new SettingsSyncFileImport(header, context, targets, skipped);
    }

    /// <summary>
    /// Applies what the import takes on the window thread, because the documents read their values
    /// there, then records every change so that settings sync carries it on.
    /// </summary>
    public async Task<SettingsSyncFileImportResult> ImportAsync(SettingsSyncFileImport import)
    {
        List<string> imported = [];
        List<string> failed = [];
        bool recorded = false;
        CultureInfo? uiCulture = null;

        await _runOnUiThread(() =>
        {
            // Each document is imported on its own; one that fails is named and the rest still go
            // on.
            foreach ((SettingsSyncDocument document, JsonObject part) in import.Parts)
            {
                try
                {
                    IReadOnlyList<SettingsSyncLocalChange>? changes = ((ISettingsSyncFileDocument)document).ImportFromFile(part, import.Context);

                    // The document could not take the part after all.
                    if (changes is null)
                    {
                        failed.Add(document.Name);
                        continue;
                    }

                    imported.Add(document.Name);
                    // Changes are recorded while still on the window thread, one document at a
                    // time.
                    recorded |= RecordImported(document, changes);

                    if (ReferenceEquals(document, _settings)
                        && changes.Any(change => change.Key == SettingsSyncSettingsDocument.UICultureKey))
                    {
                        // The culture is read after the import and returned, so the caller can
                        // switch the window's language.
                        uiCulture = _configuration.ViewConfig.UICulture.Value;
                    }
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Could not import {Document} from a file.", document.Name);
                    failed.Add(document.Name);
                }
            }
        }).ConfigureAwait(false);

        // One debounced cycle covers everything the import recorded.
        if (recorded)
            ScheduleDebouncedSync();

        return new SettingsSyncFileImportResult(imported, failed, uiCulture);
    }

    /// <summary>
    /// <see langword="false"/> when nothing was recorded.
    /// </summary>
    private bool RecordImported(SettingsSyncDocument document, IReadOnlyList<SettingsSyncLocalChange> changes)
    {
        if (changes.Count == 0) return false;

        // Recorded under the Auto scope, not under the Settings dialog's current edit scope.
        return Record(document, state =>
        {
            HashSet<string> splitKeys = [.. state.SplitKeys];
            return [.. changes.SelectMany(change =>
                document.ToWrites(change, SettingsSyncEditScope.Auto, splitKeys))];
        });
    }
}
