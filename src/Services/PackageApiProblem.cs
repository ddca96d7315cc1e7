/*
 * One API that a package uses and the host cannot satisfy: its kind, the assembly it was looked
 * for in, and the API as text. Equal problems are reported once.
 */
namespace Galvolia.Api.Services;

internal enum PackageApiProblemKind
{
    MissingAssembly,
    MissingType,
    MissingField,
    MissingMethod,
    SealedBaseType,
    UnimplementedMethod
}

internal sealed record PackageApiProblem(PackageApiProblemKind Kind, string Assembly, string Api);
