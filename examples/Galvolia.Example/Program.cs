/*
 * Does the desktop app's part against the service at GALVOLIA_API_URL (the stand-in in stubs/):
 * signs in, following the authorize URL as the browser would, lists the library, turns settings
 * sync on and syncs a changed setting, exports and reads back the settings file, and checks a
 * package under its file lock. Avalonia's dispatcher runs on the headless platform, as no window
 * is shown here.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;

using Galvolia;

using Galvolia.Api;
using Galvolia.Api.Clients;
using Galvolia.Api.Services;
using Galvolia.Api.Services.SettingsSync;
using Galvolia.Configuration;

using NuGet.Packaging;

// The package path and home folder are required and the user name is optional; exit code 2 marks a
// usage error, apart from the 1 that a failed run returns.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: Galvolia.Example <home folder> <package.nupkg> [user]");
    return 2;
}

// Both paths are made absolute once, so the folders built from home and the lock taken on the
// package do not depend on the working directory later on.
string home = Path.GetFullPath(args[0]);
string packagePath = Path.GetFullPath(args[1]);
// The user name only reaches the service as the login_hint that FollowAsync appends to the
// authorize URL.
string userName = args.Length > 2 ? args[2] : "alice";
Directory.CreateDirectory(home);

// SetupWithoutStarting brings up the headless platform so that Dispatcher.UIThread exists without
// a window or application lifetime; it has to run before the Post and MainLoop calls below.
AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).SetupWithoutStarting();
using var stop = new CancellationTokenSource();
// exitCode stays 1 unless RunAsync completes, because the lambda sets it to 0 only after the await
// returns.
int exitCode = 1;
// Post only queues the async lambda; it starts once MainLoop begins pumping, and its continuations
// after each await run on that same loop, so a failed await does not escape the try block.
Dispatcher.UIThread.Post(async () =>
{
    try
    {
        await RunAsync();
        exitCode = 0;
    }
    catch (Exception exception)
    {
        Console.Error.WriteLine($"failed: {exception.GetType().Name}: {exception.Message}");
    }
    finally
    {
        // Cancelling in finally ends MainLoop on success and on failure alike; without it the loop
        // would keep the process running after RunAsync ends.
        stop.Cancel();
    }
});
// MainLoop blocks this thread and runs queued work until stop is cancelled.
Dispatcher.UIThread.MainLoop(stop.Token);
return exitCode;

async Task RunAsync()
{
    using var app = new GalvoliaApiApplication();
    // FollowAsync takes the browser's place in the sign-in.
    AuthenticatedUser user = await app.SignInAsync(FollowAsync, CancellationToken.None);
    Console.WriteLine($"signed in: {user.Profile.Id} ({user.Profile.Name})");

    // Both calls run in one SendAuthenticatedAsync lambda, so a 401 from either one renews the
    // tokens once and reruns the whole lambda, which sends AcquirePackage a second time.
    var library = await app.SendAuthenticatedAsync(async (_, _) =>
    {
        await app.Library.AcquirePackage(new AcquirePackageRequest { Name = "galvolia.shapes" });
        return await app.Library.GetLibrary(0, 30);
    }, CancellationToken.None);
    // library.Value is the array that GetLibrary returned, with start 0 and count 30.
    foreach (var item in library.Value)
        Console.WriteLine($"library: {item.Package.Name}");

    var configuration = new GlobalConfiguration();
    var preferences = new DefaultPreferences();
    using SettingsSyncService sync = SettingsSyncService.Create(app, configuration, new ContextCommandManager(), home,
            [new SettingsSyncPickerPinsDocument(preferences)])
        ?? throw new InvalidOperationException("Settings sync cannot use the home folder.");
    // Sync is started and turned on, and then a first SyncNowAsync runs, so the values printed
    // below are the ones the account already holds.
    sync.Start();
    await sync.EnableAsync(SettingsSyncEnableChoice.Enable);
    await sync.SyncNowAsync();
    // The theme is shared by every install of the account: a second run in another home folder
    // prints the value the first one set.
    Console.WriteLine($"theme from the account: {configuration.ViewConfig.Theme.Value}");
    // "[]" is printed when no pinned-fonts value has arrived.
    Console.WriteLine($"pinned fonts from the account: {preferences.Get("FontManager.PinnedItems", "[]")}");
    // Both changes are made locally after the first sync, and the second SyncNowAsync then sends
    // them; Set raises Edited on the preferences, and the theme change is reported through the
    // section's Changed event.
    configuration.ViewConfig.Theme.Value = $"Theme set in {Path.GetFileName(home)}";
    preferences.Set("FontManager.PinnedItems", $"[\"Font pinned in {Path.GetFileName(home)}\"]");
    await sync.SyncNowAsync();
    Console.WriteLine($"sync: {sync.Status.Value.Kind}, last {sync.Status.Value.LastSyncAt:O}, error {sync.Status.Value.Error}");
    foreach (SettingsSyncDocumentInfo document in (await sync.GetCloudSummaryAsync()).Documents)
        Console.WriteLine($"cloud: {document.Name} at revision {document.Revision}");
    foreach (SettingsSyncEnvironmentInfo environment in sync.GetEnvironments())
        Console.WriteLine($"environment: {environment.Name}");

    string settingsFile = Path.Combine(home, "settings.json");
    // The exported content is written to home/settings.json and then read back through a stream,
    // which gives a round trip through the file format.
    await File.WriteAllBytesAsync(settingsFile, (await sync.ExportAsync()).Content);
    SettingsSyncFileImport import;
    // The stream is disposed once ReadImportAsync returns, so the file is closed before
    // ImportAsync applies the result.
    await using (FileStream file = File.OpenRead(settingsFile))
        import = await sync.ReadImportAsync(file);
    SettingsSyncFileImportResult imported = await sync.ImportAsync(import);
    Console.WriteLine($"settings file {settingsFile}: imported {string.Join(", ", imported.Imported)}");

    // CheckPackage runs last and synchronously, after every sync step has finished.
    CheckPackage();
}

void CheckPackage()
{
    using FileStream locked = PackageFileLock.Acquire(packagePath);
    // leaveStreamOpen keeps the locked stream alive when the reader is disposed; because using
    // variables are disposed in reverse order, the reader closes before the lock is released.
    using var archive = new PackageArchiveReader(locked, leaveStreamOpen: true);
    var package = new LocalPackage(archive.NuspecReader);
    // For example, a package named a.b at version 1.2.0 extracts to home/packages/a.b/1.2.0.
    string folder = Path.Combine(home, "packages", package.Name, package.Version);
    List<string> assemblies = [];
    // Only .dll entries are extracted, each to its path inside the package under folder;
    // ExtractFile returns the written path, and that path is what the compatibility check
    // receives.
    foreach (string file in archive.GetFiles().Where(static file => file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
        assemblies.Add(archive.ExtractFile(file, Path.Combine(folder, file), NuGet.Common.NullLogger.Instance));

    // The display name is stored in home before the check, so both the success and the mismatch
    // messages can print it.
    var names = new PackageDisplayNames(Path.Combine(home, "packageDisplayNames.json"));
    names.Remember(package.Name, package.DisplayName);
    try
    {
        // The host assembly list is passed as a lambda built from the extracted file names without
        // extensions, so it is computed only if EnsureCompatible calls it.
        new PackageCompatibility(new PackageApiCheckCache(Path.Combine(home, "packageApiChecks.json")))
            .EnsureCompatible(package, assemblies,
                () => PackageCompatibility.HostAssemblies(assemblies.Select(Path.GetFileNameWithoutExtension)!));
        Console.WriteLine($"package: {names.GetName(package)} {package.Version} is compatible");
    }
    catch (PackageApiMismatchException mismatch)
    {
        // A mismatch is reported and not rethrown, so the run still ends with exit code 0.
        Console.WriteLine($"package: {names.GetName(package)} {package.Version} is not compatible");
        foreach (PackageApiProblem problem in mismatch.Problems)
            Console.WriteLine($"  {problem.Kind}: {problem.Assembly} {problem.Api}");
    }
}

// Stands in for the browser: opens the authorize URL and returns where the service redirects.
async Task<Uri> FollowAsync(Uri authorize, CancellationToken ct)
{
    // Redirects are not followed, so the service's own redirect response is seen and its Location
    // header returned without being fetched.
    using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
    // The hint is appended with "&", which assumes the authorize URL already carries a query
    // string.
    using var response = await client.GetAsync($"{authorize}&login_hint={Uri.EscapeDataString(userName)}", ct);
    // A missing Location means the service did not redirect, and its status code is put into the
    // error.
    return response.Headers.Location ?? throw new InvalidOperationException($"The service answered {(int)response.StatusCode}.");
}
