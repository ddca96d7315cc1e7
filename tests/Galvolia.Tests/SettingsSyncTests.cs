/*
 * Tests settings sync end to end against the shared stub server. Each test signs one or two
 * applications in as the same user and wraps each in a `SettingsSyncService` with its own
 * `GlobalConfiguration` and home directory. It then starts and enables sync before changing
 * anything. A change travels only when the sender calls `SyncNowAsync` and the receiver calls it
 * afterwards, so the tests order those calls explicitly. The assertions read the receiving side's
 * configuration, command bindings, raised events and `Status`.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Galvolia.Api;
using Galvolia.Api.Clients;
using Galvolia.Api.Objects;
using Galvolia.Api.Services.SettingsSync;
using Galvolia.Configuration;
using NuGet.Packaging.Core;
using NuGet.Versioning;

namespace Galvolia.Tests;

public class SettingsSyncTests
{
    /// <summary>
    /// Each call gets a fresh temporary home directory, so two installs in one test keep separate
    /// local state. A missing command manager is replaced by a new one, and the `!` takes `Create`
    /// to have returned a service.
    /// </summary>
    private static SettingsSyncService Install(GalvoliaApiApplication app, GlobalConfiguration configuration,
        ContextCommandManager? commands = null) =>
        SettingsSyncService.Create(app, configuration, commands ?? new ContextCommandManager(),
            Directory.CreateTempSubdirectory("galvolia-home-").FullName)!;

    /// <summary>
    /// `AvaloniaFact` runs the test on the headless dispatcher declared in `TestApp`, which sync
    /// needs to apply incoming changes.
    /// </summary>
    [AvaloniaFact]
    public async Task ASettingMadeInOneInstallArrivesInAnother()
    {
        using var firstApp = await StubServer.SignInAsync("erin");
        using var secondApp = await StubServer.SignInAsync("erin");
        GlobalConfiguration first = new(), second = new();
        ContextCommandManager firstCommands = new(), secondCommands = new();
        using var firstSync = Install(firstApp, first, firstCommands);
        using var secondSync = Install(secondApp, second, secondCommands);
        firstSync.Start();
        secondSync.Start();
        // Both installs are enabled before any edit, so the later edits are the ones being synced.
        await firstSync.EnableAsync(SettingsSyncEnableChoice.Enable);
        await secondSync.EnableAsync(SettingsSyncEnableChoice.Enable);

        CultureInfo? culture = null;
        // The handler is attached before syncing so that the culture raised during the second
        // install's sync is captured.
        secondSync.UICultureChangedBySync += (_, changed) => culture = changed;
        first.ViewConfig.Theme.Value = "Dark";
        firstCommands.SetBinding("File.Save", "Ctrl+S");
        first.ViewConfig.UICulture.Value = CultureInfo.GetCultureInfo("fr-FR");
        // The first install uploads and the second then downloads; in the reverse order the second
        // would see nothing new.
        await firstSync.SyncNowAsync();
        await secondSync.SyncNowAsync();

        Assert.Equal("Dark", second.ViewConfig.Theme.Value);
        Assert.Equal("fr-FR", culture?.Name);
        Assert.Equal("Ctrl+S", secondCommands.Bindings["File.Save"]);
        // A null `Error` shows the sync recorded no failure alongside the applied values.
        Assert.Null(secondSync.Status.Value.Error);
    }

    [AvaloniaFact]
    public async Task MergesAChangeSentAgainstAStaleRevision()
    {
        using var firstApp = await StubServer.SignInAsync("ida");
        using var secondApp = await StubServer.SignInAsync("ida");
        GlobalConfiguration first = new(), second = new();
        using var firstSync = Install(firstApp, first);
        using var secondSync = Install(secondApp, second);
        firstSync.Start();
        secondSync.Start();
        await firstSync.EnableAsync(SettingsSyncEnableChoice.Enable);
        await secondSync.EnableAsync(SettingsSyncEnableChoice.Enable);

        first.ViewConfig.Theme.Value = "Dark";
        // The second install edits a different key before it has pulled the first install's theme
        // change.
        second.EditorConfig.AutoSave.Value = false;
        await firstSync.SyncNowAsync();
        // The second install still holds the revision before the first one's change.
        await secondSync.SyncNowAsync();
        // This third sync brings the merged `AutoSave` value back to the first install.
        await firstSync.SyncNowAsync();

        Assert.Equal("Dark", second.ViewConfig.Theme.Value);
        // Both assertions together show the stale push was merged, not rejected or overwriting the
        // theme.
        Assert.False(second.EditorConfig.AutoSave.Value);
        Assert.False(first.EditorConfig.AutoSave.Value);
        Assert.Null(secondSync.Status.Value.Error);
    }

    [AvaloniaFact]
    public async Task AChangeScopedToAnEnvironmentStaysThere()
    {
        using var firstApp = await StubServer.SignInAsync("lena");
        using var secondApp = await StubServer.SignInAsync("lena");
        GlobalConfiguration first = new(), second = new();
        using var firstSync = Install(firstApp, first);
        using var secondSync = Install(secondApp, second);
        firstSync.Start();
        secondSync.Start();
        await firstSync.EnableAsync(SettingsSyncEnableChoice.Enable);
        await secondSync.EnableAsync(SettingsSyncEnableChoice.Enable);

        // With this scope the first install's later edits are stored for its own environment, not
        // as the shared default.
        firstSync.EditScope = SettingsSyncEditScope.ThisEnvironment;
        first.ViewConfig.Theme.Value = "Dark";
        await firstSync.SyncNowAsync();
        await secondSync.SyncNowAsync();

        // The second install still has `System`, the value that stays as the default.
        Assert.Equal("System", second.ViewConfig.Theme.Value);
        SettingsSyncKeyValues theme = firstSync.GetKeyValues("View.Theme");
        Assert.Equal("System", theme.Default!.GetValue<string>());
        Assert.Equal("Dark", theme.EnvironmentValues[theme.ThisEnvironmentId]!.GetValue<string>());

        // The second install edits the first one's own value, and only the first one takes it.
        string firstId = secondSync.GetEnvironments().Single(environment => !environment.IsThisEnvironment).Id;
        // The edit is made on the session's configuration for the first install's environment, and
        // the session ends with the `using` statement before the sync.
        using (SettingsSyncEnvironmentEditSession session = secondSync.EditEnvironment(firstId)!)
            session.Configuration.ViewConfig.Theme.Value = "Light";
        await secondSync.SyncNowAsync();
        await firstSync.SyncNowAsync();
        Assert.Equal("Light", first.ViewConfig.Theme.Value);
        Assert.Equal("System", second.ViewConfig.Theme.Value);
    }

    [AvaloniaFact]
    public async Task SuggestsALibraryPackageThatAnotherEnvironmentHasInstalled()
    {
        using var firstApp = await StubServer.SignInAsync("mona");
        using var secondApp = await StubServer.SignInAsync("mona");
        // The first account acquires the package in its library and lists it among its installed
        // profile packages, while the second lists none.
        await firstApp.SendAuthenticatedAsync((_, _) =>
            firstApp.Library.AcquirePackage(new AcquirePackageRequest { Name = "galvolia.shapes" }), CancellationToken.None);
        firstApp.GetResource<InstalledPackageRepository>().SetProfilePackages([new PackageIdentity("Galvolia.Shapes", NuGetVersion.Parse("1.0.0"))]);
        secondApp.GetResource<InstalledPackageRepository>().SetProfilePackages([]);
        using var firstSync = Install(firstApp, new GlobalConfiguration());
        using var secondSync = Install(secondApp, new GlobalConfiguration());
        IReadOnlyList<string>? suggested = null;
        secondSync.PackagesSuggested += (_, names) => suggested = names;

        // No `Start` call is made here; the suggestion is expected to arise during enabling alone.
        await firstSync.EnableAsync(SettingsSyncEnableChoice.Enable);
        await secondSync.EnableAsync(SettingsSyncEnableChoice.Enable);

        Assert.Equal(["Galvolia.Shapes"], suggested);
    }

    [AvaloniaFact]
    public async Task AnotherAccountSigningInTurnsSyncOff()
    {
        using var app = await StubServer.SignInAsync("jack");
        using var sync = Install(app, new GlobalConfiguration());
        sync.Start();
        await sync.EnableAsync(SettingsSyncEnableChoice.Enable);
        Assert.Equal(SettingsSyncStatusKind.Idle, sync.Status.Value.Kind);

        // The same application signs in again as a different user.
        await app.SignInAsync((uri, ct) => StubServer.FollowAsync(uri, "kate", ct), CancellationToken.None);

        Assert.Equal(SettingsSyncStatusKind.Off, sync.Status.Value.Kind);
        // After the switch, the cloud summary lists no documents for the new account.
        Assert.Empty((await sync.GetCloudSummaryAsync()).Documents);
    }

    [AvaloniaFact]
    public async Task RefusesASettingsFileOfANewerFormat()
    {
        using var app = await StubServer.SignInAsync("frank");
        using var sync = Install(app, new GlobalConfiguration());
        sync.Start();
        // An export is taken and its `version` is raised by one, so the file claims a format newer
        // than this build reads.
        JsonObject file = JsonNode.Parse((await sync.ExportAsync()).Content)!.AsObject();
        file["version"] = file["version"]!.GetValue<int>() + 1;

        var refused = await Assert.ThrowsAsync<SettingsSyncFileException>(() =>
            sync.ReadImportAsync(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(file.ToJsonString()))));
        Assert.Equal(SettingsSyncFileError.NewerFormat, refused.Error);
    }
}
