/*
 * Implements each Galvolia.Api.Clients interface shown here as a thin forwarder to Refit's
 * IRequestBuilder. A client class receives an HttpClient and a builder through its constructor.
 * Each method packs its parameters into an object array and asks the builder for a delegate,
 * identified by method name plus parameter types. It invokes that delegate with the client and the
 * array, then awaits the result cast to the interface's return type. Every operation appears
 * twice, as a public method and as an explicit interface implementation, with identical bodies.
 * Warnings are suppressed for the whole file.
 */
#pragma warning disable
namespace Refit.Implementation
{
    using System.CodeDom.Compiler;

    /// <summary>
    /// Every client class is nested here. These attributes keep the container out of coverage
    /// reports, make the debugger step over it and hide it from editor completion.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [System.Diagnostics.DebuggerNonUserCode]
    [global::Galvolia.ApiRefitInternalGenerated.Preserve]
    [System.Reflection.Obfuscation(Exclude = true)]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal static class Generated
    {
        /// <summary>
        /// The body is empty on purpose; only the attributes matter. The runtime runs a module
        /// initializer when the module loads, and DynamicDependency with All tells the trimmer to
        /// keep every member of Generated, including the nested client classes. Nothing in this
        /// file constructs those classes, so without this they could look unreferenced to the
        /// trimmer.
        /// </summary>
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        [System.Diagnostics.CodeAnalysis.DynamicDependency(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.All, typeof(Generated))]
        public static void Initialize() { }

        /// <summary>
        /// Forwards IAccountClient calls. The class has no access modifier, so as a nested type it
        /// is private to Generated, and code outside Generated can only reach it through
        /// reflection.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [System.Diagnostics.DebuggerNonUserCode]
        [global::Galvolia.ApiRefitInternalGenerated.Preserve]
        [System.Reflection.Obfuscation(Exclude = true)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        class GalvoliaApiClientsIAccountClient
            : global::Galvolia.Api.Clients.IAccountClient
        {
            /// <summary>
            /// Supplies the request delegate for a given method name and parameter-type list, and
            /// every method of this class depends on it. It is stored without a null check, so a
            /// null builder only fails, with a NullReferenceException, on the first call.
            /// </summary>
            readonly global::Refit.IRequestBuilder requestBuilder;

            /// <summary>
            /// Passed as the first argument to every request delegate, so all calls made through
            /// this instance use this one HttpClient and its configuration.
            /// </summary>
            public System.Net.Http.HttpClient Client { get; }

            /// <summary>
            /// Both arguments are stored exactly as given. The constructor validates nothing and
            /// sends no request, so a misconfigured client only shows up when a method is called.
            /// </summary>
            public GalvoliaApiClientsIAccountClient(System.Net.Http.HttpClient client, global::Refit.IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.StorageUsageResponse> GetStorageUsage()
            {
                // The empty argument array matches the empty Type list passed to the builder
                // below. Arguments and types must always agree in count and order.
                object[] arguments = [];
                // The builder returns an untyped delegate whose result is cast to
                // Task<StorageUsageResponse>. If that result is any other type, the cast throws
                // InvalidCastException. ConfigureAwait(false) lets the method continue without
                // returning to the caller's synchronization context.
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.StorageUsageResponse>)requestBuilder.BuildRestResultFuncForMethod("GetStorageUsage", []
                )(Client, arguments)).ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.CreateAuthUriResponse> CreateAuthUri(global::Galvolia.Api.Clients.CreateAuthUriRequest request)
            {
                // The request object goes into the array unchanged. How it is serialized and sent
                // is decided inside the delegate the builder returns, not here.
                object[] arguments = [request];
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.CreateAuthUriResponse>)requestBuilder.BuildRestResultFuncForMethod("CreateAuthUri", ______typeParameters
                )(Client, arguments)).ConfigureAwait(false);
            }
            /// <summary>
            /// Built once when the class's static fields are initialized and reused by every
            /// CreateAuthUri call. Together with the method name, it selects which interface method
            /// the builder describes, so it must list parameter types in declaration order.
            /// </summary>
            private static readonly global::System.Type[] ______typeParameters = [typeof(global::Galvolia.Api.Clients.CreateAuthUriRequest)];

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.AuthResponse> Refresh(global::Galvolia.Api.Clients.RefreshTokenRequest request)
            {
                object[] arguments = [request];
                // Refresh and Exchange both produce Task<AuthResponse>. Only the method name and
                // parameter type handed to the builder tell the two requests apart.
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.AuthResponse>)requestBuilder.BuildRestResultFuncForMethod("Refresh", ______typeParameters0
                )(Client, arguments)).ConfigureAwait(false);
            }
            /// <summary>
            /// Must stay in step with Refresh's parameter list. If a parameter is added to the
            /// interface method, this array and the argument array above both need the new entry.
            /// </summary>
            private static readonly global::System.Type[] ______typeParameters0 = [typeof(global::Galvolia.Api.Clients.RefreshTokenRequest)];

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.AuthResponse> Exchange(global::Galvolia.Api.Clients.ExchangeRequest request)
            {
                object[] arguments = [request];
                // The request is sent the same way as for Refresh: name and Type list select the
                // operation, and the returned task is awaited without capturing the context.
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.AuthResponse>)requestBuilder.BuildRestResultFuncForMethod("Exchange", ______typeParameters1
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters1 = [typeof(global::Galvolia.Api.Clients.ExchangeRequest)];

            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.StorageUsageResponse> global::Galvolia.Api.Clients.IAccountClient.GetStorageUsage()
            {
                // This explicit implementation runs whenever the object is used through
                // IAccountClient. The public GetStorageUsage above runs only for calls on the
                // class type itself, which only code inside Generated can make. Both send the same
                // request.
                object[] arguments = [];
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.StorageUsageResponse>)requestBuilder.BuildRestResultFuncForMethod("GetStorageUsage", []
                )(Client, arguments)).ConfigureAwait(false);
            }

            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.CreateAuthUriResponse> global::Galvolia.Api.Clients.IAccountClient.CreateAuthUri(global::Galvolia.Api.Clients.CreateAuthUriRequest request)
            {
                object[] arguments = [request];
                // Uses ______typeParameters2 rather than ______typeParameters, although both hold
                // the same single type. Changing CreateAuthUri's parameters therefore means
                // updating both arrays and both argument lists.
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.CreateAuthUriResponse>)requestBuilder.BuildRestResultFuncForMethod("CreateAuthUri", ______typeParameters2
                )(Client, arguments)).ConfigureAwait(false);
            }
            /// <summary>
            /// Same contents as ______typeParameters, but a separate array owned by the explicit
            /// implementation.
            /// </summary>
            private static readonly global::System.Type[] ______typeParameters2 = [typeof(global::Galvolia.Api.Clients.CreateAuthUriRequest)];

            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.AuthResponse> global::Galvolia.Api.Clients.IAccountClient.Refresh(global::Galvolia.Api.Clients.RefreshTokenRequest request)
            {
                object[] arguments = [request];
                // Identical to the public Refresh. Interface callers land here, so this is the
                // body that actually serves requests made through IAccountClient.
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.AuthResponse>)requestBuilder.BuildRestResultFuncForMethod("Refresh", ______typeParameters3
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters3 = [typeof(global::Galvolia.Api.Clients.RefreshTokenRequest)];

            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.AuthResponse> global::Galvolia.Api.Clients.IAccountClient.Exchange(global::Galvolia.Api.Clients.ExchangeRequest request)
            {
                object[] arguments = [request];
                // As with Refresh, the builder is asked by name "Exchange" with the
                // ExchangeRequest type. A mismatch between that name and the interface method
                // would surface only at call time.
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.AuthResponse>)requestBuilder.BuildRestResultFuncForMethod("Exchange", ______typeParameters4
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters4 = [typeof(global::Galvolia.Api.Clients.ExchangeRequest)];
        }

        /// <summary>
        /// Forwards IAppClient calls with the same pattern. Each method's parameters are strings,
        /// so the Type arrays here cannot distinguish one argument position from another.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [System.Diagnostics.DebuggerNonUserCode]
        [global::Galvolia.ApiRefitInternalGenerated.Preserve]
        [System.Reflection.Obfuscation(Exclude = true)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        class GalvoliaApiClientsIAppClient
            : global::Galvolia.Api.Clients.IAppClient
        {
            readonly global::Refit.IRequestBuilder requestBuilder;

            public System.Net.Http.HttpClient Client { get; }

            public GalvoliaApiClientsIAppClient(System.Net.Http.HttpClient client, global::Refit.IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.CheckForUpdatesResponse> CheckForUpdates(string version)
            {
                // The version string is stored in the array as given, including null. This code
                // does not check it.
                object[] arguments = [version];
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.CheckForUpdatesResponse>)requestBuilder.BuildRestResultFuncForMethod("CheckForUpdates", ______typeParameters
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters = [typeof(string)];

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.AppUpdateResponse> GetUpdate(string version, string type, string os, string arch, string standalone, string prerelease)
            {
                // The six strings must stay in parameter order: version, type, os, arch,
                // standalone, prerelease. Because the Type array is six strings, swapping os and
                // arch here would still find GetUpdate and raise no error, but would pass each
                // value in the other's place.
                object[] arguments = [version, type, os, arch, standalone, prerelease];
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.AppUpdateResponse>)requestBuilder.BuildRestResultFuncForMethod("GetUpdate", ______typeParameters0
                )(Client, arguments)).ConfigureAwait(false);
            }
            /// <summary>
            /// Six string entries, one per GetUpdate parameter. The count must equal the length of
            /// the argument array above.
            /// </summary>
            private static readonly global::System.Type[] ______typeParameters0 = [typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string)];

            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.CheckForUpdatesResponse> global::Galvolia.Api.Clients.IAppClient.CheckForUpdates(string version)
            {
                object[] arguments = [version];
                // The explicit CheckForUpdates uses ______typeParameters1, a separate copy of the
                // one-string list.
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.CheckForUpdatesResponse>)requestBuilder.BuildRestResultFuncForMethod("CheckForUpdates", ______typeParameters1
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters1 = [typeof(string)];

            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.AppUpdateResponse> global::Galvolia.Api.Clients.IAppClient.GetUpdate(string version, string type, string os, string arch, string standalone, string prerelease)
            {
                object[] arguments = [version, type, os, arch, standalone, prerelease];
                // Interface callers reach GetUpdate here. The argument order must match the public
                // version above and the interface declaration.
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.AppUpdateResponse>)requestBuilder.BuildRestResultFuncForMethod("GetUpdate", ______typeParameters2
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters2 = [typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string)];
        }

        /// <summary>
        /// Forwards IDiscoverClient calls. Both operations take a start and count pair and return
        /// arrays of SimplePackageResponse.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [System.Diagnostics.DebuggerNonUserCode]
        [global::Galvolia.ApiRefitInternalGenerated.Preserve]
        [System.Reflection.Obfuscation(Exclude = true)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        class GalvoliaApiClientsIDiscoverClient
            : global::Galvolia.Api.Clients.IDiscoverClient
        {
            readonly global::Refit.IRequestBuilder requestBuilder;

            public System.Net.Http.HttpClient Client { get; }

            public GalvoliaApiClientsIDiscoverClient(System.Net.Http.HttpClient client, global::Refit.IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.SimplePackageResponse[]> Search(string query, int start, int count)
            {
                // For Search("x", 20, 10) the array becomes ["x", 20, 10]: the two ints are boxed
                // into objects. The Type list [string, int, int] identifies the matching Search
                // method for the builder.
                object[] arguments = [query, start, count];
                // The awaited value is an array. Whether an empty response becomes an empty array
                // or null depends on the builder's delegate, not on this code.
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.SimplePackageResponse[]>)requestBuilder.BuildRestResultFuncForMethod("Search", ______typeParameters
                )(Client, arguments)).ConfigureAwait(false);
            }
            /// <summary>
            /// Two int entries follow the string, so position matters: start comes before count.
            /// </summary>
            private static readonly global::System.Type[] ______typeParameters = [typeof(string), typeof(int), typeof(int)];

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.SimplePackageResponse[]> GetFeatured(int start, int count)
            {
                // For GetFeatured(0, 25) the array is [0, 25] and the Type list is [int, int].
                // Swapping start and count would go unnoticed because both are ints.
                object[] arguments = [start, count];
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.SimplePackageResponse[]>)requestBuilder.BuildRestResultFuncForMethod("GetFeatured", ______typeParameters0
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters0 = [typeof(int), typeof(int)];

            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.SimplePackageResponse[]> global::Galvolia.Api.Clients.IDiscoverClient.Search(string query, int start, int count)
            {
                object[] arguments = [query, start, count];
                // Uses ______typeParameters1, which repeats the public Search's types. Both copies
                // must change together.
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.SimplePackageResponse[]>)requestBuilder.BuildRestResultFuncForMethod("Search", ______typeParameters1
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters1 = [typeof(string), typeof(int), typeof(int)];

            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.SimplePackageResponse[]> global::Galvolia.Api.Clients.IDiscoverClient.GetFeatured(int start, int count)
            {
                object[] arguments = [start, count];
                // The explicit GetFeatured forwards exactly like the public one. It uses its own
                // array, ______typeParameters2.
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.SimplePackageResponse[]>)requestBuilder.BuildRestResultFuncForMethod("GetFeatured", ______typeParameters2
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters2 = [typeof(int), typeof(int)];
        }

        /// <summary>
        /// Forwards IFilesClient calls. Its only operation fetches a FileResponse by a string id.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [System.Diagnostics.DebuggerNonUserCode]
        [global::Galvolia.ApiRefitInternalGenerated.Preserve]
        [System.Reflection.Obfuscation(Exclude = true)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        class GalvoliaApiClientsIFilesClient
            : global::Galvolia.Api.Clients.IFilesClient
        {
            readonly global::Refit.IRequestBuilder requestBuilder;

            public System.Net.Http.HttpClient Client { get; }

            public GalvoliaApiClientsIFilesClient(System.Net.Http.HttpClient client, global::Refit.IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.FileResponse> GetFile(string id)
            {
                // The id is passed through untouched. Any encoding of it into the request is left
                // to the builder's delegate.
                object[] arguments = [id];
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.FileResponse>)requestBuilder.BuildRestResultFuncForMethod("GetFile", ______typeParameters
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters = [typeof(string)];

            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.FileResponse> global::Galvolia.Api.Clients.IFilesClient.GetFile(string id)
            {
                object[] arguments = [id];
                // Interface callers reach GetFile here. It uses ______typeParameters0, a second
                // one-string list.
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.FileResponse>)requestBuilder.BuildRestResultFuncForMethod("GetFile", ______typeParameters0
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters0 = [typeof(string)];
        }

        /// <summary>
        /// Forwards ILibraryClient calls. Unlike the other classes, it includes an operation that
        /// returns no value.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [System.Diagnostics.DebuggerNonUserCode]
        [global::Galvolia.ApiRefitInternalGenerated.Preserve]
        [System.Reflection.Obfuscation(Exclude = true)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        class GalvoliaApiClientsILibraryClient
            : global::Galvolia.Api.Clients.ILibraryClient
        {
            readonly global::Refit.IRequestBuilder requestBuilder;

            public System.Net.Http.HttpClient Client { get; }

            public GalvoliaApiClientsILibraryClient(System.Net.Http.HttpClient client, global::Refit.IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.AcquirePackageResponse> AcquirePackage(global::Galvolia.Api.Clients.AcquirePackageRequest request)
            {
                // The request object travels as the single argument. The response type is
                // AcquirePackageResponse.
                object[] arguments = [request];
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.AcquirePackageResponse>)requestBuilder.BuildRestResultFuncForMethod("AcquirePackage", ______typeParameters
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters = [typeof(global::Galvolia.Api.Clients.AcquirePackageRequest)];

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.AcquirePackageResponse[]> GetLibrary(int start, int count)
            {
                // For GetLibrary(40, 20) the array is [40, 20], with both ints boxed. The result
                // is an array of the same AcquirePackageResponse type that AcquirePackage returns
                // for one item.
                object[] arguments = [start, count];
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.AcquirePackageResponse[]>)requestBuilder.BuildRestResultFuncForMethod("GetLibrary", ______typeParameters0
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters0 = [typeof(int), typeof(int)];

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task DeleteLibraryPackage(string name)
            {
                // Only the name goes into the array. Nothing is returned to the caller beyond
                // completion or failure.
                object[] arguments = [name];
                // The delegate's result is cast to the non-generic Task. Awaiting it yields no
                // value, only completion or the exception the task faulted with. A builder that
                // returned a non-Task object would make the cast throw.
                await ((global::System.Threading.Tasks.Task)requestBuilder.BuildRestResultFuncForMethod("DeleteLibraryPackage", ______typeParameters1
                )(Client, arguments)).ConfigureAwait(false);
            }
            /// <summary>
            /// One string entry, matching DeleteLibraryPackage's single name parameter.
            /// </summary>
            private static readonly global::System.Type[] ______typeParameters1 = [typeof(string)];

            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.AcquirePackageResponse> global::Galvolia.Api.Clients.ILibraryClient.AcquirePackage(global::Galvolia.Api.Clients.AcquirePackageRequest request)
            {
                object[] arguments = [request];
                // The explicit AcquirePackage repeats the public body with its own array,
                // ______typeParameters2.
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.AcquirePackageResponse>)requestBuilder.BuildRestResultFuncForMethod("AcquirePackage", ______typeParameters2
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters2 = [typeof(global::Galvolia.Api.Clients.AcquirePackageRequest)];

            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.AcquirePackageResponse[]> global::Galvolia.Api.Clients.ILibraryClient.GetLibrary(int start, int count)
            {
                object[] arguments = [start, count];
                // Interface callers reach GetLibrary here, using ______typeParameters3 for the
                // [int, int] lookup.
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.AcquirePackageResponse[]>)requestBuilder.BuildRestResultFuncForMethod("GetLibrary", ______typeParameters3
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters3 = [typeof(int), typeof(int)];

            /// <inheritdoc />
            async global::System.Threading.Tasks.Task global::Galvolia.Api.Clients.ILibraryClient.DeleteLibraryPackage(string name)
            {
                object[] arguments = [name];
                // Interface callers reach DeleteLibraryPackage here. As in the public version, the
                // cast is to plain Task and no value is produced.
                await ((global::System.Threading.Tasks.Task)requestBuilder.BuildRestResultFuncForMethod("DeleteLibraryPackage", ______typeParameters4
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters4 = [typeof(string)];
        }

        /// <summary>
        /// Forwards IPackagesClient calls. Its only operation looks up one package by name.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [System.Diagnostics.DebuggerNonUserCode]
        [global::Galvolia.ApiRefitInternalGenerated.Preserve]
        [System.Reflection.Obfuscation(Exclude = true)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        class GalvoliaApiClientsIPackagesClient
            : global::Galvolia.Api.Clients.IPackagesClient
        {
            readonly global::Refit.IRequestBuilder requestBuilder;

            public System.Net.Http.HttpClient Client { get; }

            public GalvoliaApiClientsIPackagesClient(System.Net.Http.HttpClient client, global::Refit.IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.PackageResponse> GetPackage(string name)
            {
                // The name goes into the array as given. The builder's delegate decides where in
                // the request it appears.
                object[] arguments = [name];
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.PackageResponse>)requestBuilder.BuildRestResultFuncForMethod("GetPackage", ______typeParameters
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters = [typeof(string)];

            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.PackageResponse> global::Galvolia.Api.Clients.IPackagesClient.GetPackage(string name)
            {
                object[] arguments = [name];
                // Interface callers reach GetPackage here through ______typeParameters0, a
                // separate one-string list.
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.PackageResponse>)requestBuilder.BuildRestResultFuncForMethod("GetPackage", ______typeParameters0
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters0 = [typeof(string)];
        }

        /// <summary>
        /// Forwards IReleasesClient calls. One operation lists releases with paging, the other
        /// fetches a single release by name and version.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [System.Diagnostics.DebuggerNonUserCode]
        [global::Galvolia.ApiRefitInternalGenerated.Preserve]
        [System.Reflection.Obfuscation(Exclude = true)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        class GalvoliaApiClientsIReleasesClient
            : global::Galvolia.Api.Clients.IReleasesClient
        {
            readonly global::Refit.IRequestBuilder requestBuilder;

            public System.Net.Http.HttpClient Client { get; }

            public GalvoliaApiClientsIReleasesClient(System.Net.Http.HttpClient client, global::Refit.IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.ReleaseResponse[]> GetReleases(string name, int start, int count)
            {
                // For GetReleases("p", 0, 10) the array is ["p", 0, 10], matching the Type list
                // [string, int, int].
                object[] arguments = [name, start, count];
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.ReleaseResponse[]>)requestBuilder.BuildRestResultFuncForMethod("GetReleases", ______typeParameters
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters = [typeof(string), typeof(int), typeof(int)];

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.ReleaseResponse> GetRelease(string name, string version)
            {
                // Name comes before version. Both are strings, so the Type list [string, string]
                // cannot catch the two being swapped here.
                object[] arguments = [name, version];
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.ReleaseResponse>)requestBuilder.BuildRestResultFuncForMethod("GetRelease", ______typeParameters0
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters0 = [typeof(string), typeof(string)];

            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.ReleaseResponse[]> global::Galvolia.Api.Clients.IReleasesClient.GetReleases(string name, int start, int count)
            {
                object[] arguments = [name, start, count];
                // The explicit GetReleases uses ______typeParameters1 with the same three types as
                // the public one.
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.ReleaseResponse[]>)requestBuilder.BuildRestResultFuncForMethod("GetReleases", ______typeParameters1
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters1 = [typeof(string), typeof(int), typeof(int)];

            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.ReleaseResponse> global::Galvolia.Api.Clients.IReleasesClient.GetRelease(string name, string version)
            {
                object[] arguments = [name, version];
                // Interface callers reach GetRelease here. The argument order must stay name, then
                // version, as in the public method.
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.ReleaseResponse>)requestBuilder.BuildRestResultFuncForMethod("GetRelease", ______typeParameters2
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters2 = [typeof(string), typeof(string)];
        }

        /// <summary>
        /// Forwards IUsersClient calls. It covers a named user, the current user and a user's
        /// packages.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [System.Diagnostics.DebuggerNonUserCode]
        [global::Galvolia.ApiRefitInternalGenerated.Preserve]
        [System.Reflection.Obfuscation(Exclude = true)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        class GalvoliaApiClientsIUsersClient
            : global::Galvolia.Api.Clients.IUsersClient
        {
            readonly global::Refit.IRequestBuilder requestBuilder;

            public System.Net.Http.HttpClient Client { get; }

            public GalvoliaApiClientsIUsersClient(System.Net.Http.HttpClient client, global::Refit.IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.ProfileResponse> GetUser(string name)
            {
                // The name is passed through unchanged. A null or empty name is not rejected here.
                object[] arguments = [name];
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.ProfileResponse>)requestBuilder.BuildRestResultFuncForMethod("GetUser", ______typeParameters
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters = [typeof(string)];

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.ProfileResponse> GetSelf()
            {
                // GetSelf takes no parameters, so both the argument array and the Type list passed
                // to the builder are empty.
                object[] arguments = [];
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.ProfileResponse>)requestBuilder.BuildRestResultFuncForMethod("GetSelf", []
                )(Client, arguments)).ConfigureAwait(false);
            }

            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.SimplePackageResponse[]> GetUserPackages(string name, int start, int count)
            {
                // For GetUserPackages("u", 0, 50) the array is ["u", 0, 50], with the ints boxed.
                // The result type matches Search's SimplePackageResponse array.
                object[] arguments = [name, start, count];
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.SimplePackageResponse[]>)requestBuilder.BuildRestResultFuncForMethod("GetUserPackages", ______typeParameters0
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters0 = [typeof(string), typeof(int), typeof(int)];

            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.ProfileResponse> global::Galvolia.Api.Clients.IUsersClient.GetUser(string name)
            {
                object[] arguments = [name];
                // Interface callers reach GetUser here. It uses ______typeParameters1, a duplicate
                // of the public method's one-string list.
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.ProfileResponse>)requestBuilder.BuildRestResultFuncForMethod("GetUser", ______typeParameters1
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters1 = [typeof(string)];

            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.ProfileResponse> global::Galvolia.Api.Clients.IUsersClient.GetSelf()
            {
                object[] arguments = [];
                // Interface callers reach GetSelf here. Like the public version, it passes two
                // empty arrays and relies on the name alone.
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.ProfileResponse>)requestBuilder.BuildRestResultFuncForMethod("GetSelf", []
                )(Client, arguments)).ConfigureAwait(false);
            }

            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.SimplePackageResponse[]> global::Galvolia.Api.Clients.IUsersClient.GetUserPackages(string name, int start, int count)
            {
                object[] arguments = [name, start, count];
                // The explicit GetUserPackages uses ______typeParameters2. Its types and argument
                // order must match the public method above.
                return await ((global::System.Threading.Tasks.Task<global::Galvolia.Api.Clients.SimplePackageResponse[]>)requestBuilder.BuildRestResultFuncForMethod("GetUserPackages", ______typeParameters2
                )(Client, arguments)).ConfigureAwait(false);
            }
            private static readonly global::System.Type[] ______typeParameters2 = [typeof(string), typeof(int), typeof(int)];
        }
    }
}
#pragma warning restore
