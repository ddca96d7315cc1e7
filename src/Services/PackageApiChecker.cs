/*
 * Reads package assemblies and the host assemblies they reference as ECMA-335 metadata, and
 * reports references the host cannot satisfy. Check opens and indexes every package first. Then,
 * for each package, it resolves type references through exact host assembly names and type
 * forwarders. It checks member references against the resolved host type and its base chain, and
 * checks each package class deriving from a host type for sealed bases, unmatched overrides and
 * unimplemented abstract or interface methods. Lookups, opened host modules and friend lists are
 * cached on the checker, and every opened PE image stays open until Dispose because the metadata
 * readers read from it.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;

namespace Galvolia.Api.Services;

/// <summary>
/// Checks a Galvolia package's API references against host assemblies by CLR metadata identity.
/// </summary>
internal sealed class PackageApiChecker : IDisposable
{
    // Arbitrary, but comfortably more than CLR metadata needs for non-cyclic forwarders.
    private const int MaxForwarderDepth = 32;

    // Avoid an unbounded base-type chain if a malformed image contains one.
    private const int MaxBaseDepth = 32;

    /// <summary>
    /// Maps simple host assembly names to file paths with case-insensitive keys; Find treats a name
    /// absent here as outside the host and reports nothing for it.
    /// </summary>
    private readonly Dictionary<string, string> _hostAssemblies;

    /// <summary>
    /// Host modules opened on demand, keyed case-insensitively by simple name; a null value records
    /// a missing file or a non-assembly image, so that path is not opened again and each later
    /// lookup gives MissingAssembly.
    /// </summary>
    private readonly Dictionary<string, HostModule?> _modules = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Package assemblies indexed before any check runs, so a reference from one package to another
    /// resolves to the Package state instead of a host lookup.
    /// </summary>
    private readonly Dictionary<string, HostModule> _packageModules = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Resolve results per reader instance and type reference handle; a handle only means something
    /// within its own reader, hence the pair key.
    /// </summary>
    private readonly Dictionary<(MetadataReader Reader, TypeReferenceHandle Handle), TypeLookup> _lookups = new();

    /// <summary>
    /// Every PE image opened, package or host; readers taken from them stay valid only while these
    /// are undisposed.
    /// </summary>
    private readonly List<PEReader> _peReaders = new();

    private readonly HashSet<PackageApiProblem> _problems = new();

    /// <summary>
    /// Given this checker so that type references met while decoding signatures go through the same
    /// cached Resolve.
    /// </summary>
    private readonly SignatureProvider _provider;

    private PackageApiChecker(IReadOnlyDictionary<string, string> hostAssemblies)
    {
        // The caller's dictionary is copied with a case-insensitive comparer, whatever comparer it
        // had.
        _hostAssemblies = new(hostAssemblies, StringComparer.OrdinalIgnoreCase);
        _provider = new(this);
    }

    /// <summary>
    /// Checks whether file-system paths to package modules resolve against exact host module names.
    /// </summary>
    public static IReadOnlyList<PackageApiProblem> Check(
        IEnumerable<string> packageAssemblies,
        IReadOnlyDictionary<string, string> hostAssemblies)
    {
        using PackageApiChecker checker = new(hostAssemblies);
        // Opens every path and drops images without metadata and modules lacking an assembly
        // definition, since both later passes read that definition.
        MetadataReader[] readers = [.. packageAssemblies
            .Select(checker.Open)
            .OfType<MetadataReader>()
            .Where(static reader => reader.IsAssembly)];
        foreach (MetadataReader reader in readers)
        {
            // All packages are indexed before the first check; indexing inside the checking loop
            // would let references to later packages fall through to the host lookup.
            HostModule module = Index(reader);
            checker._packageModules[module.Name] = module;
        }
        foreach (MetadataReader reader in readers)
        {
            checker.CheckReferences(reader);
        }
        // Orders by assembly, then kind, then API text with ordinal comparison, so output order
        // does not depend on set iteration order.
        return [.. checker._problems
            .OrderBy(static problem => problem.Assembly, StringComparer.Ordinal)
            .ThenBy(static problem => problem.Kind)
            .ThenBy(static problem => problem.Api, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Releases metadata streams retained by the checker.
    /// </summary>
    public void Dispose()
    {
        foreach (PEReader peReader in _peReaders)
        {
            peReader.Dispose();
        }
    }

    private MetadataReader? Open(string path)
    {
        // The image is recorded before the metadata test, so Dispose releases it even when null is
        // returned.
        PEReader peReader = new(File.OpenRead(path));
        _peReaders.Add(peReader);
        return peReader.HasMetadata ? peReader.GetMetadataReader() : null;
    }

    private void CheckReferences(MetadataReader reader)
    {
        AssemblyDefinition definition = reader.GetAssemblyDefinition();
        string source = reader.GetString(definition.Name);
        // Uppercase hex of the package's full public key from Convert.ToHexString, empty for an
        // unsigned package; IsFriend compares it case-insensitively with InternalsVisibleTo keys.
        string publicKey = Convert.ToHexString(reader.GetBlobBytes(definition.PublicKey));
        foreach (TypeReferenceHandle handle in reader.TypeReferences)
        {
            // NotHost and Package results raise nothing: the type lies outside the host map or in
            // a checked package.
            TypeLookup lookup = Resolve(reader, handle);
            if (lookup.State == LookupState.MissingAssembly)
            {
                // The assembly name serves as both the assembly and the API text of the problem.
                _problems.Add(new(PackageApiProblemKind.MissingAssembly, lookup.Assembly, lookup.Assembly));
            }
            else if (lookup.State == LookupState.MissingType
                || (lookup.State == LookupState.Found && !CanAccess(lookup, source, publicKey)))
            {
                // A host type that exists but is not visible to this package is reported exactly
                // like an absent one.
                _problems.Add(new(PackageApiProblemKind.MissingType, lookup.Assembly, lookup.FullName));
            }
        }
        // Member and override checks run after the type pass and reuse its cached lookups.
        CheckMembers(reader, source, publicKey);
        CheckOverrides(reader, source, publicKey);
    }

    private TypeLookup Resolve(MetadataReader reader, TypeReferenceHandle handle)
    {
        // Nested and top-level results are both cached, so the recursive outer lookup below costs
        // one dictionary hit after first use.
        if (_lookups.TryGetValue((reader, handle), out TypeLookup cached))
        {
            return cached;
        }
        TypeReference reference = reader.GetTypeReference(handle);
        EntityHandle scope = reference.ResolutionScope;
        TypeLookup result;
        // A scope that is another type reference means a nested type: the outer type is resolved
        // first and the names joined with '+', giving Ns.Outer+Inner.
        if (scope.Kind == HandleKind.TypeReference)
        {
            TypeLookup outer = Resolve(reader, (TypeReferenceHandle)scope);
            string name = reader.GetString(reference.Name);
            result = outer with { FullName = $"{outer.FullName}+{name}" };
            // The nested list is searched only when the outer type was found in an indexed module;
            // otherwise the result keeps the outer state, such as MissingAssembly, under the
            // joined name. A found nested type keeps the outer state, assembly and module and
            // changes only the handle.
            if (outer.State is LookupState.Found or LookupState.Package)
            {
                MetadataReader outerReader = outer.Module!.Reader;
                TypeDefinitionHandle nested = outer.Definition.GetNestedTypes()
                    .FirstOrDefault(candidate => outerReader.StringComparer.Equals(outerReader.GetTypeDefinition(candidate).Name, name));
                result = nested.IsNil ? result with { State = LookupState.MissingType } : result with { Handle = nested };
            }
        }
        else
        {
            string fullName = FullName(reader, reference.Namespace, reference.Name);
            // Only an assembly-reference scope is looked up; any other scope gives NotHost with an
            // empty assembly name.
            result = scope.Kind == HandleKind.AssemblyReference
                ? Find(reader.GetString(reader.GetAssemblyReference((AssemblyReferenceHandle)scope).Name), fullName, 0)
                : new(LookupState.NotHost, "", fullName);
        }
        _lookups[(reader, handle)] = result;
        return result;
    }

    private TypeLookup Find(string assembly, string fullName, int depth)
    {
        // Packages are checked before host names; a type the package does not define gives NotHost
        // rather than MissingType, and package forwarders are not followed.
        if (_packageModules.TryGetValue(assembly, out HostModule? package))
        {
            return package.Types.TryGetValue(fullName, out TypeDefinitionHandle packageHandle)
                ? new(LookupState.Package, package.Name, fullName, package, packageHandle)
                : new(LookupState.NotHost, assembly, fullName);
        }
        if (!_hostAssemblies.ContainsKey(assembly))
        {
            return new(LookupState.NotHost, assembly, fullName);
        }
        // GetModule opens and indexes the host assembly on its first use.
        HostModule? module = GetModule(assembly);
        if (module is null)
        {
            return new(LookupState.MissingAssembly, assembly, fullName);
        }
        if (module.Types.TryGetValue(fullName, out TypeDefinitionHandle handle))
        {
            return new(LookupState.Found, module.Name, fullName, module, handle);
        }
        // Forwarders are followed recursively; the final module's name becomes the lookup's
        // assembly. Example: A forwards Ns.T to B and B defines it, so Find("A", "Ns.T", 0)
        // returns Found in B. Forwarding into a name outside the host map gives NotHost, and a
        // chain still forwarding after MaxForwarderDepth hops gives MissingType.
        return depth < MaxForwarderDepth && module.Forwarders.TryGetValue(fullName, out string? forwardedAssembly)
            ? Find(forwardedAssembly, fullName, depth + 1)
            : new(LookupState.MissingType, module.Name, fullName);
    }

    private HostModule? GetModule(string assembly)
    {
        if (_modules.TryGetValue(assembly, out HostModule? module))
        {
            return module;
        }
        // Find has already confirmed the key, so this indexer finds an entry.
        string path = _hostAssemblies[assembly];
        if (path is not null && File.Exists(path))
        {
            MetadataReader? reader = Open(path);
            if (reader is not null && reader.IsAssembly)
            {
                module = Index(reader);
            }
        }
        // A null result is cached as well as a module.
        _modules[assembly] = module;
        return module;
    }

    private static HostModule Index(MetadataReader reader)
    {
        // Indexes an assembly, host or package, by its own definition name.
        HostModule module = new(reader.GetString(reader.GetAssemblyDefinition().Name), reader);
        foreach (TypeDefinitionHandle handle in reader.TypeDefinitions)
        {
            TypeDefinition definition = reader.GetTypeDefinition(handle);
            // Only top-level types are keyed by Namespace.Name; nested types are reached through
            // the declaring type's nested list in Resolve, so Types holds no '+' names.
            if (definition.GetDeclaringType().IsNil)
            {
                module.Types[FullName(reader, definition.Namespace, definition.Name)] = handle;
            }
        }
        foreach (ExportedTypeHandle handle in reader.ExportedTypes)
        {
            ExportedType exported = reader.GetExportedType(handle);
            // Keeps only forwarders pointing straight at an assembly reference; nested forwarded
            // types, whose implementation is another exported type, are skipped.
            if (!exported.IsForwarder
                || exported.Implementation.Kind != HandleKind.AssemblyReference)
            {
                continue;
            }
            AssemblyReference reference = reader.GetAssemblyReference((AssemblyReferenceHandle)exported.Implementation);
            module.Forwarders[FullName(reader, exported.Namespace, exported.Name)] = reader.GetString(reference.Name);
        }
        return module;
    }

    private static bool CanAccess(TypeLookup type, string? assembly, string? publicKey)
    {
        // Public and family-visible types count as accessible. Assembly-only visibility needs an
        // InternalsVisibleTo grant naming the package, except for types under
        // System.Runtime.CompilerServices., which pass on the namespace prefix alone. Only
        // NestedPrivate falls through to false.
        return (type.Definition.Attributes & TypeAttributes.VisibilityMask) switch
        {
            TypeAttributes.Public
                or TypeAttributes.NestedPublic
                or TypeAttributes.NestedFamily
                or TypeAttributes.NestedFamORAssem => true,
            TypeAttributes.NestedAssembly
                or TypeAttributes.NestedFamANDAssem
                or TypeAttributes.NotPublic => type.FullName.StartsWith("System.Runtime.CompilerServices.", StringComparison.Ordinal)
                    || type.Module!.IsFriend(assembly!, publicKey!),
            _ => false,
        };
    }

    private static List<(string Name, string PublicKey)> ReadFriends(MetadataReader reader)
    {
        List<(string, string)> friends = [];
        foreach (CustomAttributeHandle handle in reader.GetAssemblyDefinition().GetCustomAttributes())
        {
            CustomAttribute attribute = reader.GetCustomAttribute(handle);
            // The attribute type is the member reference's parent, or the declaring type for a
            // method definition; a parent of any other kind, such as a type specification, yields
            // no name.
            EntityHandle owner = attribute.Constructor.Kind == HandleKind.MemberReference
                ? reader.GetMemberReference((MemberReferenceHandle)attribute.Constructor).Parent
                : reader.GetMethodDefinition((MethodDefinitionHandle)attribute.Constructor).GetDeclaringType();
            string? attributeName;
            switch (owner.Kind)
            {
                case HandleKind.TypeReference:
                    TypeReference typeReference = reader.GetTypeReference((TypeReferenceHandle)owner);
                    attributeName = FullName(reader, typeReference.Namespace, typeReference.Name);
                    break;
                case HandleKind.TypeDefinition:
                    TypeDefinition typeDefinition = reader.GetTypeDefinition((TypeDefinitionHandle)owner);
                    attributeName = FullName(reader, typeDefinition.Namespace, typeDefinition.Name);
                    break;
                default:
                    attributeName = null;
                    break;
            }
            if (attributeName != "System.Runtime.CompilerServices.InternalsVisibleToAttribute")
            {
                continue;
            }
            BlobReader value = reader.GetBlobReader(attribute.Value);
            value.ReadUInt16(); // Serialization prolog.
            // The single string argument is split on commas with trimming; the first part is the
            // friend assembly name and later parts may hold a PublicKey= entry. Example: "Friend,
            // PublicKey=KEY" gives name Friend and key KEY. A null string leaves arguments null,
            // and the attribute is skipped.
            string?[]? arguments = value.ReadSerializedString()?.Split(',', StringSplitOptions.TrimEntries);
            if (arguments is not [{ } name, .. { } parts])
            {
                continue;
            }
            string? publicKey = parts.FirstOrDefault(part => part!.StartsWith("PublicKey=", StringComparison.OrdinalIgnoreCase));
            // A friend without a PublicKey part gets an empty key, which IsFriend accepts for any
            // package key.
            friends.Add((name, publicKey?["PublicKey=".Length..] ?? ""));
        }
        return friends;
    }

    private static string FullName(MetadataReader reader, StringHandle @namespace, StringHandle name)
    {
        // A nil or empty namespace yields the bare name; otherwise System and String give
        // System.String, and the generic arity stays in the name, as in List`1.
        return @namespace.IsNil || reader.GetString(@namespace).Length == 0
            ? reader.GetString(name)
            : $"{reader.GetString(@namespace)}.{reader.GetString(name)}";
    }

    private void CheckInterfaces(List<ChainType> types)
    {
        // Interfaces of the class and all its bases are gathered, including interfaces inherited
        // by interfaces.
        List<ChainType> interfaces = Interfaces(types);
        // Method implementations in the interfaces themselves count too, alongside those in the
        // class chain.
        HashSet<MethodTarget> explicitTargets = ExplicitTargets([.. types, .. interfaces]);
        foreach (ChainType type in interfaces)
        {
            // Only interfaces defined in host modules are checked; package interfaces carry a null
            // module.
            if (type.Module is not { } module)
            {
                continue;
            }

            MetadataReader reader = type.Reader;
            foreach (MethodDefinitionHandle handle in type.Definition.GetMethods())
            {
                MethodDefinition definition = reader.GetMethodDefinition(handle);
                string name = reader.GetString(definition.Name);
                // Non-abstract interface methods, such as default implementations, need nothing.
                // Explicit targets are matched on the open signature decoded without context, the
                // way Target keys them.
                if ((definition.Attributes & MethodAttributes.Abstract) == 0
                    || explicitTargets.Contains(new(reader, type.Handle, name, Key(definition.DecodeSignature(_provider, null)))))
                {
                    continue;
                }
                // Decoded with the interface's instantiation: with Int32 as its first argument, a
                // parameter typed by the first type parameter keys as Int32 and matches a class
                // method taking int.
                MethodSignature<SigType> signature = definition.DecodeSignature(_provider, type.Context);
                string key = Key(signature);
                // An implicit implementation is a public method with that name and key on the
                // class or a base that is either virtual or static, static covering static
                // abstract members; interface bodies are not searched.
                if (!types.Exists(candidate => FindMethod(candidate, name, key) is { } method
                    && (method.Attributes & MethodAttributes.MemberAccessMask) == MethodAttributes.Public
                    && (method.Attributes & (MethodAttributes.Static | MethodAttributes.Virtual)) != 0))
                {
                    _problems.Add(new(PackageApiProblemKind.UnimplementedMethod, module.Name, $"{FullName(reader, type.Handle)}.{name}{Display(signature)}"));
                }
            }
        }
    }

    private List<ChainType> Interfaces(List<ChainType> types)
    {
        List<ChainType> result = [];
        // Deduplicated on module, type handle and type-argument keys, so two instantiations of one
        // generic interface are both kept while a repeat is dropped.
        HashSet<(MetadataReader, TypeDefinitionHandle, string)> seen = [];
        Queue<ChainType> queue = new(types);
        // Breadth-first: each interface found is queued so the interfaces it extends are collected
        // too; interfaces that do not resolve to an indexed definition are skipped.
        while (queue.TryDequeue(out ChainType type))
        {
            foreach (InterfaceImplementationHandle handle in type.Definition.GetInterfaceImplementations())
            {
                if (Named(type, type.Reader.GetInterfaceImplementation(handle).Interface) is not { } @interface
                    || !seen.Add((@interface.Reader, @interface.Handle, string.Join(",", @interface.Context?.Select(static argument => argument.Key) ?? []))))
                {
                    continue;
                }
                result.Add(@interface);
                queue.Enqueue(@interface);
            }
        }
        return result;
    }

    private void CheckMembers(MetadataReader reader, string? assembly, string? publicKey)
    {
        foreach (MemberReferenceHandle handle in reader.MemberReferences)
        {
            MemberReference reference = reader.GetMemberReference(handle);
            // A plain type reference is resolved directly, and an instantiation by its generic
            // type; any other parent gives default, whose state is NotHost.
            TypeLookup lookup = reference.Parent.Kind switch
            {
                HandleKind.TypeReference => Resolve(reader, (TypeReferenceHandle)reference.Parent),
                HandleKind.TypeSpecification => Instantiation(reader, (TypeSpecificationHandle)reference.Parent, null).Type is { Kind: HandleKind.TypeReference } type
                    ? Resolve(reader, (TypeReferenceHandle)type)
                    : default,
                _ => default,
            };
            // Only members of host types are checked; package types and missing or outside types
            // are left to the type pass.
            if (lookup.State != LookupState.Found)
            {
                continue;
            }
            string name = reader.GetString(reference.Name);
            if (reference.GetKind() == MemberReferenceKind.Field)
            {
                // Fields match on name and a type key decoded without context, so a field typed by
                // a generic parameter keys as !0 both here and in FindField on the start type.
                if (!HasMember(lookup, name, reference.DecodeFieldSignature(_provider, null).Key, false, assembly, publicKey))
                {
                    _problems.Add(new(PackageApiProblemKind.MissingField, lookup.Assembly, $"{lookup.FullName}.{name}"));
                }
            }
            else
            {
                MethodSignature<SigType> signature = reference.DecodeMethodSignature(_provider, null);
                // Vararg call-site references are not checked, since their signatures can list
                // arguments after a sentinel that the definition lacks.
                if (signature.Header.CallingConvention != SignatureCallingConvention.VarArgs
                    && !HasMember(lookup, name, Key(signature), true, assembly, publicKey))
                {
                    _problems.Add(new(PackageApiProblemKind.MissingMethod, lookup.Assembly, $"{lookup.FullName}.{name}{Display(signature)}"));
                }
            }
        }
    }

    private bool HasMember(TypeLookup type, string name, string key, bool isMethod, string? assembly, string? publicKey)
    {
        // The search starts at the resolved type with no generic context, so its own type
        // parameters keep their !n form.
        ChainType start = new(type.Module!.Reader, type.Handle, type.Module, null);
        (List<ChainType> bases, bool complete) = name is ".ctor" or ".cctor" ? ([], true) : BaseTypes(start);
        foreach (ChainType candidate in bases.Prepend(start))
        {
            MethodAttributes? access = isMethod
                ? FindMethod(candidate, name, key) is { } method ? method.Attributes & MethodAttributes.MemberAccessMask : null
                : FindField(candidate, name, key);
            if (access is { } attributes)
            {
                // The nearest declaring type decides: an inaccessible match there fails even if a
                // further base holds an accessible one.
                return CanAccessMember(attributes, candidate.Module!, assembly, publicKey);
            }
        }

        // No match anywhere: missing only when the whole base chain resolved, otherwise the member
        // is assumed present.
        return !complete;
    }

    private static bool CanAccessMember(MethodAttributes access, HostModule module, string? assembly, string? publicKey)
    {
        // Public, family and family-or-assembly members are usable from a package; assembly and
        // family-and-assembly members need a friend grant; private and compiler-controlled ones
        // give false.
        return access switch
        {
            MethodAttributes.Public
                or MethodAttributes.Family
                or MethodAttributes.FamORAssem => true,
            MethodAttributes.Assembly
                or MethodAttributes.FamANDAssem => module.IsFriend(assembly!, publicKey!),
            _ => false,
        };
    }

    private MethodDefinition? FindMethod(ChainType type, string name, string key)
    {
        foreach (MethodDefinitionHandle handle in type.Definition.GetMethods())
        {
            MethodDefinition definition = type.Reader.GetMethodDefinition(handle);
            // Returns the first method whose name matches and whose key, decoded under this type's
            // context, equals the requested one; overloads are told apart by the key.
            if (type.Reader.StringComparer.Equals(definition.Name, name)
                && Key(definition.DecodeSignature(_provider, type.Context)) == key)
            {
                return definition;
            }
        }
        return null;
    }

    private MethodAttributes? FindField(ChainType type, string name, string key)
    {
        foreach (FieldDefinitionHandle handle in type.Definition.GetFields())
        {
            FieldDefinition definition = type.Reader.GetFieldDefinition(handle);
            if (!type.Reader.StringComparer.Equals(definition.Name, name))
            {
                continue;
            }
            SigType signature = definition.DecodeSignature(_provider, type.Context);
            if (signature.Key == key)
            {
                // Field access values are numbered like method access values, Private 1 through
                // Public 6, so the cast lets HasMember and CanAccessMember treat fields and
                // methods alike.
                return (MethodAttributes)(definition.Attributes & FieldAttributes.FieldAccessMask);
            }
        }
        return null;
    }

    private (List<ChainType> Bases, bool Complete) BaseTypes(ChainType type)
    {
        List<ChainType> result = [];
        // Collects bases, excluding the start type, up to MaxBaseDepth entries; package bases stay
        // in the list with a null module so the walk can continue through them.
        while (result.Count < MaxBaseDepth)
        {
            // Reaching a type with no base proves the chain complete.
            if (type.Definition.BaseType.IsNil)
            {
                return (result, true);
            }
            // A base that does not resolve to an indexed definition ends the walk incomplete,
            // which makes callers assume unseen members exist.
            if (Named(type, type.Definition.BaseType) is not { } @base)
            {
                return (result, false);
            }
            // Moves up one level; the base carries its own generic context for later signature
            // decoding.
            result.Add(type = @base);
        }
        // Reaching the depth limit also counts as incomplete.
        return (result, false);
    }

    private ChainType? Named(ChainType owner, EntityHandle handle)
    {
        SigType[]? context = null;
        // An instantiation becomes its generic type plus arguments decoded under the owner's
        // context: when Derived<T> : Base<T> is seen as Derived<int>, the base gets context
        // [Int32].
        if (handle.Kind == HandleKind.TypeSpecification)
        {
            (handle, context) = Instantiation(owner.Reader, (TypeSpecificationHandle)handle, owner.Context);
        }
        switch (handle.Kind)
        {
            case HandleKind.TypeReference:
                TypeLookup lookup = Resolve(owner.Reader, (TypeReferenceHandle)handle);
                // Host definitions keep their module; package definitions get a null module, which
                // callers read as package code.
                return lookup.State is LookupState.Found or LookupState.Package
                    ? new(lookup.Module!.Reader, lookup.Handle, lookup.State == LookupState.Found ? lookup.Module : null, context)
                    : null;
            case HandleKind.TypeDefinition:
                // A definition in the same module keeps the owner's reader and module and takes
                // the new context, which is null unless it came from an instantiation.
                return owner with { Handle = (TypeDefinitionHandle)handle, Context = context };
        }
        // Any other kind, including the empty handle returned for a non-generic specification,
        // resolves to nothing.
        return null;
    }

    private (EntityHandle Type, SigType[]? Arguments) Instantiation(MetadataReader reader, TypeSpecificationHandle handle, SigType[]? context)
    {
        BlobReader signature = reader.GetBlobReader(reader.GetTypeSpecification(handle).Signature);
        // Only generic-instance blobs are read; any other specification returns an empty result.
        if (signature.ReadSignatureTypeCode() != SignatureTypeCode.GenericTypeInstance)
        {
            return default;
        }
        // Skips the class or valuetype marker that precedes the generic type's handle.
        signature.ReadSignatureTypeCode();
        EntityHandle type = signature.ReadTypeHandle();
        SignatureDecoder<SigType, SigType[]?> decoder = new(_provider, reader, context);
        // The argument count comes before the arguments, each decoded with the supplied context.
        // Example: a specification for Base<int> returns Base's handle and [Int32].
        SigType[] arguments = new SigType[signature.ReadCompressedInteger()];
        for (int i = 0; i < arguments.Length; i++)
        {
            arguments[i] = decoder.DecodeType(ref signature);
        }
        return (type, arguments);
    }

    private static string FullName(MetadataReader reader, TypeDefinitionHandle handle)
    {
        TypeDefinition definition = reader.GetTypeDefinition(handle);
        TypeDefinitionHandle outer = definition.GetDeclaringType();
        // Nested names are built outward in with '+', as Ns.Outer+Inner, matching the names
        // Resolve builds for nested references.
        return outer.IsNil
            ? FullName(reader, definition.Namespace, definition.Name)
            : $"{FullName(reader, outer)}+{reader.GetString(definition.Name)}";
    }

    private static string Key(MethodSignature<SigType> signature)
    {
        // Joins header byte, generic arity, return key and parameter keys. Example: instance void
        // M(int) has header 0x20, so its key is "32`0 Void(Int32)".
        return $"{signature.Header.RawValue}`{signature.GenericParameterCount} {signature.ReturnType.Key}({string.Join(",", signature.ParameterTypes.Select(static type => type.Key))})";
    }

    private static string Display(MethodSignature<SigType> signature)
    {
        // The display omits the return type; two generic parameters give "<,>", so a method taking
        // int and string shows as "<,>(int, string)".
        string generic = signature.GenericParameterCount > 0
            ? $"<{new string(',', signature.GenericParameterCount - 1)}>"
            : "";
        return $"{generic}({string.Join(", ", signature.ParameterTypes.Select(static type => type.Display))})";
    }

    private void CheckOverrides(MetadataReader reader, string? assembly, string? publicKey)
    {
        foreach (TypeDefinitionHandle handle in reader.TypeDefinitions)
        {
            // Each package type gets a null module, marking it as package code, and no generic
            // context.
            ChainType type = new(reader, handle, null, null);
            TypeDefinition definition = type.Definition;
            (List<ChainType> bases, bool complete) = BaseTypes(type);
            // Skips interfaces and types with no host type among their resolved bases; module is
            // the nearest host base, which problems are reported against.
            if ((definition.Attributes & TypeAttributes.ClassSemanticsMask) != 0
                || !bases.Exists(static candidate => candidate.Module is not null)
                || bases.Find(static candidate => candidate.Module is not null) is not { Module: not null } module)
            {
                continue;
            }

            // Each package class deriving from a sealed host base reports that base.
            if ((module.Definition.Attributes & TypeAttributes.Sealed) != 0)
            {
                _problems.Add(new(PackageApiProblemKind.SealedBaseType, module.Module!.Name, FullName(module.Reader, module.Handle)));
            }
            foreach (MethodDefinitionHandle method in definition.GetMethods())
            {
                MethodDefinition methodDefinition = reader.GetMethodDefinition(method);
                // Only virtual methods without NewSlot, which reuse an inherited slot as
                // overrides, are checked; new virtual slots need no base method.
                if ((methodDefinition.Attributes & (MethodAttributes.Virtual | MethodAttributes.NewSlot)) != MethodAttributes.Virtual)
                {
                    continue;
                }
                string name = reader.GetString(methodDefinition.Name);
                // Decoded without context, since an override already names concrete types; each
                // base decodes under its own instantiation, so overriding M(T) in a class deriving
                // from Base<int> compares M(Int32) on both sides.
                MethodSignature<SigType> signature = methodDefinition.DecodeSignature(_provider, null);
                if (!HasOverridableBase(bases, complete, name, Key(signature), assembly, publicKey))
                {
                    // Reported under the nearest host base, whichever base would have declared the
                    // method.
                    _problems.Add(new(PackageApiProblemKind.MissingMethod, module.Module!.Name, $"{FullName(module.Reader, module.Handle)}.{name}{Display(signature)}"));
                }
            }
            // Abstract package types may leave members unimplemented, so only concrete ones are
            // checked.
            if ((definition.Attributes & TypeAttributes.Abstract) == 0)
            {
                CheckAbstractMethods([type, .. bases]);
                // Interfaces are checked only on a complete chain, since an unresolved base could
                // hold the implementations.
                if (complete)
                {
                    CheckInterfaces([type, .. bases]);
                }
            }
        }
    }

    private bool HasOverridableBase(
        List<ChainType> bases,
        bool complete,
        string name,
        string key,
        string? assembly,
        string? publicKey)
    {
        foreach (ChainType type in bases)
        {
            if (FindMethod(type, name, key) is not { } definition)
            {
                continue;
            }
            // The nearest base with the same name and key decides: it must be virtual and not
            // final, and a host base must also be accessible to the package; package bases skip
            // the access check.
            return (definition.Attributes & (MethodAttributes.Final | MethodAttributes.Virtual)) == MethodAttributes.Virtual
                && (type.Module is not { } module
                    || CanAccessMember(
                        definition.Attributes & MethodAttributes.MemberAccessMask,
                        module,
                        assembly,
                        publicKey));
        }
        // No base declared it: missing only when the chain is complete.
        return !complete;
    }

    private void CheckAbstractMethods(List<ChainType> types)
    {
        // Types arrive derived first, then each base in order, so a concrete method already seen
        // is an override satisfying an abstract one declared further up.
        HashSet<MethodTarget> explicitTargets = ExplicitTargets(types);
        HashSet<(string Name, string Key)> concrete = [];
        foreach (ChainType type in types)
        {
            MetadataReader reader = type.Reader;
            foreach (MethodDefinitionHandle handle in type.Definition.GetMethods())
            {
                MethodDefinition definition = reader.GetMethodDefinition(handle);
                if ((definition.Attributes & MethodAttributes.Virtual) == 0)
                {
                    continue;
                }
                string name = reader.GetString(definition.Name);
                MethodSignature<SigType> signature = definition.DecodeSignature(_provider, type.Context);
                // Concrete virtual methods record their name and key. An abstract method in a host
                // type is reported unless a more derived type, or an earlier method of the same
                // type, supplied that key, or a method implementation names it. Keys use each
                // type's context, so abstract M(T) in Base<int> is met by M(int) below it;
                // explicit targets use the open key. Package abstract methods are not reported
                // here.
                if ((definition.Attributes & MethodAttributes.Abstract) == 0)
                {
                    concrete.Add((name, Key(signature)));
                }
                else if (type.Module is not null
                    && !concrete.Contains((name, Key(signature)))
                    && !explicitTargets.Contains(new(reader, type.Handle, name, Key(definition.DecodeSignature(_provider, null)))))
                {
                    _problems.Add(new(PackageApiProblemKind.UnimplementedMethod, type.Module.Name, $"{FullName(reader, type.Handle)}.{name}{Display(signature)}"));
                }
            }
        }
    }

    private HashSet<MethodTarget> ExplicitTargets(IEnumerable<ChainType> types)
    {
        HashSet<MethodTarget> targets = [];
        foreach (ChainType type in types)
        {
            foreach (MethodImplementationHandle handle in type.Definition.GetMethodImplementations())
            {
                // Each method implementation's declaration becomes the type, name and open
                // signature key it implements; declarations that do not resolve are dropped.
                if (Target(type.Reader, type.Reader.GetMethodImplementation(handle).MethodDeclaration) is { } target)
                {
                    targets.Add(target);
                }
            }
        }
        return targets;
    }

    private MethodTarget? Target(MetadataReader reader, EntityHandle declaration)
    {
        // A declaration in the same module is keyed by its declaring type and its open signature.
        if (declaration.Kind == HandleKind.MethodDefinition)
        {
            MethodDefinition definition = reader.GetMethodDefinition((MethodDefinitionHandle)declaration);
            return new(reader, definition.GetDeclaringType(), reader.GetString(definition.Name), Key(definition.DecodeSignature(_provider, null)));
        }
        if (declaration.Kind != HandleKind.MemberReference)
        {
            return null;
        }
        MemberReference member = reader.GetMemberReference((MemberReferenceHandle)declaration);
        // A method on a generic instantiation keeps only the generic type, since the member
        // reference signature uses open type parameters, matching keys decoded without context.
        EntityHandle owner = member.Parent.Kind == HandleKind.TypeSpecification
            ? Instantiation(reader, (TypeSpecificationHandle)member.Parent, null).Type
            : member.Parent;
        (MetadataReader Reader, TypeDefinitionHandle Type)? owningType = owner.Kind switch
        {
            HandleKind.TypeReference => Resolve(reader, (TypeReferenceHandle)owner) is { State: LookupState.Found or LookupState.Package } lookup
                ? (lookup.Module!.Reader, lookup.Handle)
                : ((MetadataReader, TypeDefinitionHandle)?)null,
            HandleKind.TypeDefinition => (reader, (TypeDefinitionHandle)owner),
            _ => null,
        };
        // Host and package owners resolve to the defining module's reader and handle, so targets
        // compare equal with keys built from those definitions; other owners give null.
        return owningType is not { } resolved
            ? null
            : new(resolved.Reader, resolved.Type, reader.GetString(member.Name), Key(member.DecodeMethodSignature(_provider, null)));
    }

    /// <summary>
    /// Host module metadata and forwarders indexed by module identity.
    /// </summary>
    private sealed class HostModule(string name, MetadataReader reader)
    {
        /// <summary>
        /// Read from InternalsVisibleTo attributes on the first IsFriend call.
        /// </summary>
        private List<(string Name, string PublicKey)>? _friends;

        public string Name { get; } = name;

        public MetadataReader Reader { get; } = reader;

        /// <summary>
        /// Top-level types keyed by Namespace.Name, compared ordinally and case-sensitively.
        /// </summary>
        public Dictionary<string, TypeDefinitionHandle> Types { get; } = new();

        /// <summary>
        /// Forwarded type full name mapped to the target assembly's simple name.
        /// </summary>
        public Dictionary<string, string> Forwarders { get; } = new();

        public bool IsFriend(string assembly, string publicKey)
        {
            _friends ??= ReadFriends(Reader);
            // A friend matches on assembly name ignoring case and, when its entry has a key, on
            // that key ignoring case, since the package key is uppercase hex while attribute text
            // may not be.
            return _friends.Exists(friend => StringComparer.OrdinalIgnoreCase.Equals(friend.Name, assembly)
                && (friend.PublicKey.Length == 0 || StringComparer.OrdinalIgnoreCase.Equals(friend.PublicKey, publicKey)));
        }
    }

    /// <summary>
    /// A type looked up in an exact host module.
    /// </summary>
    /// <param name="State">Host type lookup state.</param>
    /// <param name="Assembly">Exact simple assembly name in the host TPA.</param>
    /// <param name="FullName">Reflection type name with generic arity, without an assembly name.</param>
    /// <param name="Module">Exact host module containing the type definition only.</param>
    /// <param name="Handle">Type definition metadata handle.</param>
    private readonly record struct TypeLookup(
        LookupState State,
        string Assembly,
        string FullName,
        HostModule? Module = null,
        TypeDefinitionHandle Handle = default)
    {
        /// <summary>
        /// Gets the CLR metadata type definition.
        /// </summary>
        public TypeDefinition Definition => Module!.Reader.GetTypeDefinition(Handle);
    }

    /// <summary>
    /// SRM signature type with an identity key and a display name.
    /// </summary>
    /// <param name="Key">Type identity key.</param>
    /// <param name="Display">Source-like type name for diagnostics.</param>
    private readonly record struct SigType(string Key, string Display);

    /// <summary>
    /// A type and optional generic instantiation in one package module.
    /// </summary>
    /// <param name="Reader">Module containing the metadata handle.</param>
    /// <param name="Handle">Type definition handle.</param>
    /// <param name="Module">Exact host module, or <see langword="null"/> for package source types.</param>
    /// <param name="Context">Generic instantiation used when deriving from a metadata <c>TypeSpecification</c>.</param>
    private readonly record struct ChainType(
        MetadataReader Reader,
        TypeDefinitionHandle Handle,
        HostModule? Module,
        SigType[]? Context)
    {
        /// <summary>
        /// Gets the CLR metadata type definition.
        /// </summary>
        public TypeDefinition Definition => Reader.GetTypeDefinition(Handle);
    }

    /// <summary>
    /// An SRM provider that returns stable signature identities.
    /// </summary>
    private sealed class SignatureProvider : ISignatureTypeProvider<SigType, SigType[]?>
    {
        private PackageApiChecker _checker;

        /// <summary>
        /// Initializes an instance.
        /// </summary>
        /// <param name="checker">The checker that owns this provider.</param>
        public SignatureProvider(PackageApiChecker checker)
        {
            _checker = checker;
        }

        public SigType GetPrimitiveType(PrimitiveTypeCode typeCode)
        {
            // The key is the enum name, such as Int32; the display uses C# keywords for common
            // types and a System. name for the rest, so Int16 shows as System.Int16.
            string type = typeCode.ToString();
            string display = typeCode switch
            {
                PrimitiveTypeCode.Boolean => "bool",
                PrimitiveTypeCode.Int32 => "int",
                PrimitiveTypeCode.Int64 => "long",
                PrimitiveTypeCode.Single => "float",
                PrimitiveTypeCode.Double => "double",
                PrimitiveTypeCode.Object => "object",
                PrimitiveTypeCode.String => "string",
                PrimitiveTypeCode.Void => "void",
                _ => $"System.{typeCode}",
            };
            return new(type, display);
        }

        public SigType GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind)
        {
            // Definitions key with their assembly in brackets, the same form GetTypeFromReference
            // gives a resolved reference.
            return Named(rawTypeKind, reader.GetString(reader.GetAssemblyDefinition().Name), FullName(reader, handle));
        }

        public SigType GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind)
        {
            TypeLookup lookup = _checker.Resolve(reader, handle);
            // References use the assembly Resolve settled on after forwarders, so a reference
            // through a facade forwarding Ns.T to B keys as [B]Ns.T, like B's own definition;
            // types outside the host get no assembly part.
            return Named(rawTypeKind, lookup.State == LookupState.NotHost ? null : lookup.Assembly, lookup.FullName);
        }

        /// <summary>
        /// Decodes the specification blob recursively with the same generic context.
        /// </summary>
        public SigType GetTypeFromSpecification(
            MetadataReader reader,
            SigType[]? genericContext,
            TypeSpecificationHandle handle,
            byte rawTypeKind)
            => reader.GetTypeSpecification(handle).DecodeSignature(this, genericContext);

        public SigType GetSZArrayType(SigType elementType)
            => new(elementType.Key + "[]", elementType.Display + "[]");

        /// <summary>
        /// Multi-dimensional arrays key on rank only: rank 2 of int gives key Int32[2] and display
        /// int[,].
        /// </summary>
        public SigType GetArrayType(SigType elementType, ArrayShape shape)
            => new($"{elementType.Key}[{shape.Rank}]", elementType.Display + "[" + new string(',', shape.Rank - 1) + "]");

        /// <summary>
        /// By-reference types key with '&amp;' and display with a ref prefix.
        /// </summary>
        public SigType GetByReferenceType(SigType elementType)
            => new(elementType.Key + "&", "ref " + elementType.Display);

        public SigType GetPointerType(SigType elementType)
            => new(elementType.Key + "*", elementType.Display + "*");

        /// <summary>
        /// Pinned marks locals only and does not change identity.
        /// </summary>
        public SigType GetPinnedType(SigType elementType)
            => elementType;

        /// <summary>
        /// Keys combine the generic type key with argument keys, as in [B]Ns.List`1&lt;Int32&gt;.
        /// </summary>
        public SigType GetGenericInstantiation(SigType genericType, ImmutableArray<SigType> typeArguments)
        {
            return new(
                $"{genericType.Key}<{string.Join(",", typeArguments.Select(static type => type.Key))}>",
                $"{genericType.Display}<{string.Join(", ", typeArguments.Select(static type => type.Display))}>");
        }

        public SigType GetGenericTypeParameter(SigType[]? genericContext, int index)
        {
            // A type parameter takes the matching context argument when one exists; otherwise it
            // stays !index, the form open signatures compare on.
            return genericContext is { } context && index < context.Length
                ? context[index]
                : new($"!{index}", $"!{index}");
        }

        /// <summary>
        /// Method type parameters are not substituted, so they key as !!index on both sides.
        /// </summary>
        public SigType GetGenericMethodParameter(SigType[]? genericContext, int index)
            => new($"!!{index}", $"!!{index}");

        /// <summary>
        /// Function pointers key on the full method signature key.
        /// </summary>
        public SigType GetFunctionPointerType(MethodSignature<SigType> signature)
            => new("method " + Key(signature), "delegate*" + Display(signature));

        /// <summary>
        /// Required and optional modifiers are part of the key, so signatures differing only by a
        /// modifier do not match; the display drops them.
        /// </summary>
        public SigType GetModifiedType(SigType modifier, SigType unmodifiedType, bool isRequired)
            => new($"{unmodifiedType.Key} {(isRequired ? "modreq" : "modopt")}({modifier.Key})", unmodifiedType.Display);

        private static SigType Named(byte rawTypeKind, string? assembly, string fullName)
        {
            // The valuetype prefix and assembly part go into the key only; the display is the bare
            // full name.
            return new(
                (rawTypeKind == (byte)SignatureTypeKind.ValueType ? "valuetype " : "")
                    + (assembly is null ? "" : $"[{assembly}]")
                    + fullName,
                fullName);
        }
    }

    /// <summary>
    /// A method in one module and type, identified by name and signature key.
    /// </summary>
    /// <param name="Reader">Module containing the metadata handle.</param>
    /// <param name="Type">Type definition handle.</param>
    /// <param name="Name">Method name.</param>
    /// <param name="Key">Method signature key.</param>
    private readonly record struct MethodTarget(
        MetadataReader Reader,
        TypeDefinitionHandle Type,
        string Name,
        string Key);

    /// <summary>
    /// Callers act on Found as a host type to check, on MissingType and MissingAssembly as
    /// problems, and on Package as package code.
    /// </summary>
    private enum LookupState
    {
        /// <summary>
        /// Zero, so that a default TypeLookup reads as outside the host and is skipped.
        /// </summary>
        NotHost = 0,
        Found = 1,
        MissingType = 2,
        MissingAssembly = 3,
        Package = 4,
    }
}
