/*
 * Exception that wraps a message and an optional inner exception and exposes a
 * SettingsSyncFileError through Error.
 */
namespace Galvolia.Api.Services.SettingsSync;

/// Carries a SettingsSyncFileError with the exception.
internal sealed class SettingsSyncFileException(string message, SettingsSyncFileError error, Exception? innerException = null)
    : Exception(message, innerException)
{
    public SettingsSyncFileError Error { get; } = error;
}
