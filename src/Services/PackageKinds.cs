/*
 * The kind of a package, read from its space-separated nuspec tags: a "template" or "material" tag
 * makes it that kind, and anything else is a plain package.
 */
namespace Galvolia.Api.Services;

internal enum PackageKind
{
    Package,
    Template,
    Material
}

internal static class PackageKinds
{
    public static PackageKind GetPackageKind(string? tags)
    {
        string[] words = (tags ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return words.Contains("template", StringComparer.OrdinalIgnoreCase) ? PackageKind.Template
            : words.Contains("material", StringComparer.OrdinalIgnoreCase) ? PackageKind.Material
            : PackageKind.Package;
    }
}
