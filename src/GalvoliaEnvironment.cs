/*
 * Folders under the app root where installed templates and materials are kept, one folder per
 * package id.
 */
namespace Galvolia;

internal static class GalvoliaEnvironment
{
    public static string GetTemplatesDirectoryPath() => Path.Combine(Helper.AppRoot, "templates");

    public static string GetMaterialsDirectoryPath() => Path.Combine(Helper.AppRoot, "materials");
}
