namespace Galvolia;

internal static class Helper
{
    // The app's data folder; GALVOLIA_APP_ROOT points it elsewhere.
    public static string AppRoot =>
        Environment.GetEnvironmentVariable("GALVOLIA_APP_ROOT") is { Length: > 0 } root
            ? root
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galvolia");

    // Installed packages, each extracted to a folder named "Id.Version".
    public static string InstallPath => Path.Combine(AppRoot, "packages");
}
