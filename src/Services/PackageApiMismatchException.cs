/*
 * Carries a package and the API problems found in it, and passes Describe's text of both to the
 * base constructor.
 */
namespace Galvolia.Api.Services;

internal sealed partial class PackageApiMismatchException
{
    public PackageApiMismatchException(LocalPackage package, IReadOnlyList<PackageApiProblem> problems)
        : base(Describe(package, problems))
    {
        Package = package;
        Problems = problems;
    }
}
