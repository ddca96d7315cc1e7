namespace Galvolia;

internal static class GalvoliaApplication
{
    // The version of this build, as the service and the package checks compare it.
    public static string Version { get; } = typeof(GalvoliaApplication).Assembly.GetName().Version!.ToString(3);
}
