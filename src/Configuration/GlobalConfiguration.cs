/*
 * The application's settings, as named sections; ConfigurationChanged tells which section changed.
 * Each instance has its own sections, always listed in the same order.
 */
using System.Globalization;

namespace Galvolia.Configuration;

/// <summary>
/// Each section is paired with a name, for example "View" with ViewConfig.
/// </summary>
internal readonly record struct ConfigurationSection(string Name, ConfigurationBase Config);

internal sealed class GlobalConfiguration
{
    public GlobalConfiguration()
    {
        // Property initializers run before the constructor body, so ViewConfig and EditorConfig
        // are already set when Sections is built.
        Sections = [new("View", ViewConfig), new("Editor", EditorConfig)];
        // Each section's Changed is forwarded with the section as the sender, so a listener can
        // tell which section changed.
        foreach (ConfigurationSection section in Sections)
            section.Config.Changed += (sender, _) => ConfigurationChanged?.Invoke(this, (ConfigurationBase)sender!);
    }

    public ViewConfig ViewConfig { get; } = new();

    public EditorConfig EditorConfig { get; } = new();

    public IReadOnlyList<ConfigurationSection> Sections { get; }

    public event EventHandler<ConfigurationBase>? ConfigurationChanged;
}

internal sealed class ViewConfig : ConfigurationBase
{
    public ViewConfig()
    {
        // UICulture starts as the UI culture that is current when the instance is built.
        UICulture = Setting(CultureInfo.CurrentUICulture);
        // Theme starts as "System" until sync or the user changes it.
        Theme = Setting("System");
    }

    public Reactive.Bindings.ReactiveProperty<CultureInfo> UICulture { get; }

    public Reactive.Bindings.ReactiveProperty<string> Theme { get; }
}

internal sealed class EditorConfig : ConfigurationBase
{
    public EditorConfig()
    {
        AutoSave = Setting(true);
        // FontSize starts at 12 and AutoSave starts on.
        FontSize = Setting(12);
    }

    public Reactive.Bindings.ReactiveProperty<bool> AutoSave { get; }

    public Reactive.Bindings.ReactiveProperty<int> FontSize { get; }
}
