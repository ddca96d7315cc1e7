/*
 * Presents every registered configuration section as one synchronized document named "settings".
 * The constructor captures the sections once, tracks each one, and then subscribes to
 * configuration changes, and Dispose unsubscribes. A change is routed to the section whose config
 * object raised it. The static helpers forward to the base-class operations with one shared rule
 * set, which hands sync and scope decisions to SettingsSyncScopes.
 */
using System.Text.Json.Nodes;

namespace Galvolia.Api.Services.SettingsSync;

// Every section registered with Galvolia.Configuration is synchronized; what a particular
// key may contain is governed by SettingsSyncScopes.
internal sealed class SettingsSyncSettingsDocument : SettingsSyncScopedDocument
{
    public const string DocumentName = "settings";

    internal const string UICultureKey = "View.UICulture";

    /// <summary>
    /// One stateless rule instance is shared by every document instance and by the static helpers.
    /// </summary>
    private static readonly SettingsSyncKeyRules s_rules = new SettingsRules();

    private readonly Galvolia.Configuration.GlobalConfiguration _configuration;
    private readonly Section[] _sections;

    public SettingsSyncSettingsDocument(Galvolia.Configuration.GlobalConfiguration configuration)
    {
        _configuration = configuration;
        // The array is built once, so sections registered after construction are never tracked.
        _sections = configuration.Sections.Select(section => new Section(section.Name, section.Config)).ToArray();
        foreach (Section section in _sections)
            Track(section);

        // Subscribed last, so the handler only runs once _sections is fully built and tracked.
        configuration.ConfigurationChanged += OnConfigurationChanged;
    }

    public override string Name => DocumentName;

    protected override IReadOnlyList<Section> Sections => _sections;

    protected override SettingsSyncKeyRules Rules => s_rules;

    public override void Dispose()
    {
        _configuration.ConfigurationChanged -= OnConfigurationChanged;
    }

    internal static void Overlay(JsonObject values, IEnumerable<SettingsSyncOutboxEntry> entries,
        string environmentId, IReadOnlySet<string>? environments = null)
    {
        Overlay(s_rules, values, entries, environmentId, environments);
    }

    internal static IEnumerable<string> SplitKeysOf(JsonObject content, string environmentId)
    {
        return SplitKeysOf(s_rules, content, environmentId);
    }

    internal static Dictionary<string, SettingsSyncKeyValues> ReadKeys(JsonObject? content,
        IEnumerable<SettingsSyncOutboxEntry> pending, IEnumerable<string> keys, string environmentId)
    {
        return ReadKeys(s_rules, content, pending, keys, environmentId);
    }

    internal static Dictionary<string, JsonNode?> ReadEnvironment(JsonObject? content,
        IEnumerable<SettingsSyncOutboxEntry> pending, string thisEnvironmentId, string environmentId)
    {
        return ReadEnvironment(s_rules, content, pending, thisEnvironmentId, environmentId);
    }

    private void OnConfigurationChanged(object? sender, Galvolia.Configuration.ConfigurationBase config)
    {
        // Matches by reference identity; when no section holds the changed config, Array.Find
        // returns the default Section, whose Config is null, and the change is ignored.
        Section section = Array.Find(_sections, section => ReferenceEquals(section.Config, config));
        if (section.Config != null)
            OnSectionChanged(section);
    }

    private sealed class SettingsRules : SettingsSyncKeyRules
    {
        public override bool IsSynced(string key, out Galvolia.Configuration.SettingSyncScope scope)
        {
            return SettingsSyncScopes.IsSynced(key, out scope);
        }

        public override bool CanWriteForOtherEnvironments(string key)
        {
            // Keys restricted to their own environment can't be written on behalf of other
            // environments.
            return !SettingsSyncScopes.IsOwnEnvironmentOnly(key);
        }
    }
}
