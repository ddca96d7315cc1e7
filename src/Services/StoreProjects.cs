/*
 * Wraps the Store's developer-package endpoints in static calls that each hand one client request
 * to a shared SendAsync. Image uploads take a StoreImage built by ReadImageAsync. It reads a local
 * file, enforces the size limit and identifies the format from the file's leading bytes before
 * anything is sent. TranslateAsync turns a Refit ApiException into a StoreProjectFailure, a
 * message and the offending field, and DefaultMessage supplies the text when the server sends
 * none.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Galvolia.Api.Clients;
using Microsoft.Extensions.Logging;
using Refit;

namespace Galvolia.Api.Services;

/// <summary>
/// Operations on developers' Galvolia Store projects (<see cref="Clients.IDeveloperPackagesClient"/>).
///
/// It creates projects and manages their metadata, icons, screenshots and release metadata.
/// </summary>
internal static partial class StoreProjects
{
    /// <summary>The audience new projects are created with.</summary>
    internal const string StoreAudience = "USER";

    /// <summary>The largest image accepted, in bytes.</summary>
    internal const long MaxImageBytes = 10L * 1024 * 1024;

    // The first bytes of the accepted image formats. Checked locally so a file that is not what
    // it claims to be is refused before it is uploaded.
    private static ReadOnlySpan<byte> PngSignature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    /// <summary>
    /// Span properties over constant byte lists read data embedded in the assembly, so no array is
    /// allocated on each access.
    /// </summary>
    private static ReadOnlySpan<byte> JpegSignature => [0xFF, 0xD8, 0xFF];

    /// <summary>
    /// The package ID is escaped so that characters such as spaces or slashes cannot change the URL
    /// path; for example, "a b" becomes "a%20b".
    /// </summary>
    internal static string StoreUrl(string packageId) => $"{GalvoliaApiApplication.BaseUrl}/store/{Uri.EscapeDataString(packageId)}";

    // ------------------------------------------------------------------
    // Projects
    // ------------------------------------------------------------------

    internal static Task<DeveloperPackageSummaryResponse[]> ListAsync(
        GalvoliaApiApplication app, CancellationToken cancellationToken)
        => SendAsync(app, client => client.GetPackages(cancellationToken), cancellationToken);

    internal static Task<DeveloperPackageResponse> GetAsync(
        GalvoliaApiApplication app, string packageId, CancellationToken cancellationToken)
        => SendAsync(app, client => client.GetPackage(packageId, cancellationToken), cancellationToken);

    /// <summary>
    /// The package ID becomes the project's Name, and every new project gets the fixed
    /// StoreAudience.
    /// </summary>
    internal static Task<DeveloperPackageResponse> CreateAsync(
        GalvoliaApiApplication app, string packageId, CancellationToken cancellationToken)
        => SendAsync(app, client => client.CreatePackage(
            new CreateDeveloperPackageRequest { Name = packageId, Audience = StoreAudience }, cancellationToken), cancellationToken);

    internal static Task<DeveloperPackageResponse> UpdateAsync(
        GalvoliaApiApplication app, string packageId, UpdateDeveloperPackageRequest request, CancellationToken cancellationToken)
        => SendAsync(app, client => client.UpdatePackage(packageId, request, cancellationToken), cancellationToken);

    internal static Task DeleteAsync(
        GalvoliaApiApplication app, string packageId, CancellationToken cancellationToken)
        => SendAsync(app, client => client.DeletePackage(packageId, cancellationToken), cancellationToken);

    // ------------------------------------------------------------------
    // Icon and screenshots
    // ------------------------------------------------------------------

    /// <returns>The new icon's URL.</returns>
    internal static async Task<string> SetIconAsync(
        GalvoliaApiApplication app, string packageId, StoreImage image, CancellationToken cancellationToken)
    {
        using HttpContent content = image.CreateContent();
        // The method awaits inside its own body so that the using declaration disposes the upload
        // content only after the request has finished, not while it is still being sent.
        return (await SendAsync(app, client => client.SetIcon(packageId, content, cancellationToken), cancellationToken)).IconUrl;
    }

    internal static async Task<DeveloperScreenshotResponse> AddScreenshotAsync(
        GalvoliaApiApplication app, string packageId, StoreImage image, CancellationToken cancellationToken)
    {
        using HttpContent content = image.CreateContent();
        // Awaited here for the same reason as SetIconAsync: the content must outlive the request.
        return await SendAsync(app, client => client.AddScreenshot(packageId, content, cancellationToken), cancellationToken);
    }

    internal static Task<DeveloperScreenshotsResponse> ReorderScreenshotsAsync(
        GalvoliaApiApplication app, string packageId, string[] ids, CancellationToken cancellationToken)
        => SendAsync(app, client => client.ReorderScreenshots(
            packageId, new ReorderDeveloperScreenshotsRequest { Ids = ids }, cancellationToken), cancellationToken);

    internal static Task DeleteScreenshotAsync(
        GalvoliaApiApplication app, string packageId, string id, CancellationToken cancellationToken)
        => SendAsync(app, client => client.DeleteScreenshot(packageId, id, cancellationToken), cancellationToken);

    // ------------------------------------------------------------------
    // Release metadata
    // ------------------------------------------------------------------

    internal static Task<DeveloperReleaseResponse> UpdateReleaseAsync(
        GalvoliaApiApplication app, string packageId, string version, UpdateDeveloperReleaseRequest request, CancellationToken cancellationToken)
        => SendAsync(app, client => client.UpdateRelease(packageId, version, request, cancellationToken), cancellationToken);

    internal static Task DeleteReleaseAsync(
        GalvoliaApiApplication app, string packageId, string version, CancellationToken cancellationToken)
        => SendAsync(app, client => client.DeleteRelease(packageId, version, cancellationToken), cancellationToken);

    // ------------------------------------------------------------------
    // Images
    // ------------------------------------------------------------------

    /// <returns>The image's bytes and MIME type.</returns>
    internal static async Task<StoreImage> ReadImageAsync(string path, CancellationToken cancellationToken)
    {
        byte[] bytes;
        try
        {
            // The length is checked through FileInfo before reading, so a file larger than the
            // limit is refused without loading it into memory.
            FileInfo info = new(path);
            if (!info.Exists)
            {
                throw new StoreProjectException(
                    StoreProjectFailure.InvalidImage, $"There is no file at '{path}'.");
            }

            if (info.Length > MaxImageBytes)
            {
                // For example, MaxImageBytes is 10 × 1024 × 1024 = 10,485,760 bytes, and a file of
                // 10,485,761 bytes is refused here.
                throw ImageTooLarge(path);
            }

            // The token is passed on, and OperationCanceledException is not among the filtered
            // types, so cancellation propagates unchanged.
            bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Missing permissions, bad path syntax and read errors all surface as InvalidImage,
            // and the original exception is kept as the inner exception.
            throw new StoreProjectException(
                StoreProjectFailure.InvalidImage, $"'{path}' could not be read.", null, ex);
        }

        // The size is checked again on the bytes actually read, because the file can grow between
        // the FileInfo check and the read.
        if (bytes.Length > MaxImageBytes)
        {
            throw ImageTooLarge(path);
        }

        // The format comes only from the bytes; the file extension is never consulted.
        return new StoreImage(bytes, DetectImageType(bytes) ?? throw new StoreProjectException(
            StoreProjectFailure.InvalidImage, $"'{path}' is not a PNG, JPEG, GIF or WebP image."));
    }

    /// <summary>The MIME type the Store accepts for these bytes, or <c>null</c> if it accepts none of them.</summary>
    internal static string? DetectImageType(ReadOnlySpan<byte> bytes)
    {
        // Checks run in a fixed order, and the first signature that matches decides the MIME type.
        if (bytes.StartsWith(PngSignature))
        {
            return "image/png";
        }

        if (bytes.StartsWith(JpegSignature))
        {
            return "image/jpeg";
        }

        if (bytes.StartsWith("GIF87a"u8) || bytes.StartsWith("GIF89a"u8))
        {
            return "image/gif";
        }

        // WebP needs at least 12 bytes: "RIFF" at offsets 0 to 3 and "WEBP" at offsets 8 to 11,
        // with the four bytes between them not checked.
        if (bytes.Length >= 12 && bytes.StartsWith("RIFF"u8) && bytes.Slice(8, 4).SequenceEqual("WEBP"u8))
        {
            return "image/webp";
        }

        return null;
    }

    /// <summary>
    /// Requests without a result reuse the generic overload by wrapping the call in a lambda that
    /// returns a dummy true.
    /// </summary>
    private static Task SendAsync(
        GalvoliaApiApplication app, Func<IDeveloperPackagesClient, Task> send, CancellationToken cancellationToken)
        => SendAsync<bool>(app, async client => { await send(client).ConfigureAwait(false); return true; }, cancellationToken);

    private static async Task<StoreProjectException> TranslateAsync(ApiException exception)
    {
        // The error body may be unreadable or absent, so every later use of error is
        // null-tolerant.
        ApiErrorResponse? error = await PackagePublisher.ReadErrorAsync(exception).ConfigureAwait(false);

        // An unknown or missing error code falls back to the HTTP status: 401 means
        // SignInRequired, and any other status means Failed.
        StoreProjectFailure failure = error?.ErrorCode switch
        {
            ApiErrorCode.AuthenticationIsRequired => StoreProjectFailure.SignInRequired,
            ApiErrorCode.PackageNotFound => StoreProjectFailure.ProjectNotFound,
            ApiErrorCode.DoNotHavePermissions => StoreProjectFailure.NotOwner,
            ApiErrorCode.ReleaseNotFound => StoreProjectFailure.ReleaseNotFound,
            ApiErrorCode.PackageResourceNotFound => StoreProjectFailure.ScreenshotNotFound,
            ApiErrorCode.InvalidRequestBody => StoreProjectFailure.InvalidValue,
            ApiErrorCode.InvalidPackageName => StoreProjectFailure.InvalidPackageName,
            ApiErrorCode.PackageNameUnavailable => StoreProjectFailure.PackageNameUnavailable,
            ApiErrorCode.InvalidImageFile => StoreProjectFailure.InvalidImage,
            ApiErrorCode.FileIsTooLarge => StoreProjectFailure.ImageTooLarge,
            ApiErrorCode.StorageQuotaExceeded => StoreProjectFailure.QuotaExceeded,
            ApiErrorCode.CannotPublishAReleaseThatDoesNotHaveAnAsset => StoreProjectFailure.ReleaseHasNoFile,
            _ => exception.StatusCode == HttpStatusCode.Unauthorized
                    ? StoreProjectFailure.SignInRequired
                    : StoreProjectFailure.Failed
        };

        // A blank server message counts as none, so DefaultMessage is used instead of empty text.
        string? message = string.IsNullOrWhiteSpace(error?.Message) ? null : error.Message;
        if (failure == StoreProjectFailure.Failed)
        {
            // Only generic failures carry the status code; for example, a 500 with the message
            // "boom" becomes "The Store refused the request (500): boom".
            message = message is null
                ? $"The Store refused the request ({(int)exception.StatusCode})."
                : $"The Store refused the request ({(int)exception.StatusCode}): {message}";
        }

        // The field named by the server, if any, is passed on so the caller can point at the value
        // that was refused.
        return new StoreProjectException(failure, message ?? DefaultMessage(failure), error?.Field, exception);
    }

    /// <summary>
    /// What <see cref="StoreProjectFailure"/> means when the Store did not say so itself.
    /// </summary>
    private static string DefaultMessage(StoreProjectFailure failure) => failure switch
    {
        StoreProjectFailure.SignInRequired => "The Store did not accept the sign-in.",
        StoreProjectFailure.ProjectNotFound => "The Galvolia Store has no project with this package ID.",
        StoreProjectFailure.NotOwner => "The project belongs to another account.",
        StoreProjectFailure.ReleaseNotFound => "The project has no release with this version.",
        StoreProjectFailure.ScreenshotNotFound => "The project has no screenshot with this ID.",
        StoreProjectFailure.InvalidValue => "The Store refused a value of the request.",
        StoreProjectFailure.InvalidPackageName => "The package ID does not follow the Store's rule.",
        StoreProjectFailure.PackageNameUnavailable => "Another project has this package ID, or it is reserved.",
        StoreProjectFailure.InvalidImage => "The Store could not read the image.",
        StoreProjectFailure.ImageTooLarge => $"The image is larger than {MaxImageBytes / 1024 / 1024} MiB.",
        StoreProjectFailure.QuotaExceeded => "The account's storage is full.",
        StoreProjectFailure.ReleaseHasNoFile => "A release without a file cannot be made public.",
        _ => "The Store refused the request.",
    };

    /// <summary>
    /// The limit is printed in whole MiB, 10,485,760 / 1024 / 1024 = 10, so this reads "larger than
    /// 10 MiB".
    /// </summary>
    private static StoreProjectException ImageTooLarge(string path)
        => new(StoreProjectFailure.ImageTooLarge, $"'{path}' is larger than {MaxImageBytes / 1024 / 1024} MiB.");
}
