/*
 * Provides an exclusive lock between processes by holding a file open with no sharing. Acquire and
 * AcquireAsync create the parent directory and then retry Open every 25 milliseconds while the
 * failure is a contention error. Any other IOException propagates. Cancellation is checked before
 * each attempt.
 */
namespace Galvolia.Api.Services;

internal static class PackageFileLock
{
    /// <summary>
    /// Values of IOException.HResult that mean the file is held elsewhere, one per platform family.
    /// </summary>
    private const int WindowsSharingViolation = unchecked((int)0x80070020);
    private const int BsdWouldBlock = 35;
    private const int LinuxWouldBlock = 11;

    // Creating the file sets nothing: a lock is entered by holding the resulting stream, and left by disposing it.
    public static FileStream Open(string path)
    {
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    // Locking a file that is already locked is reported as a sharing conflict; which error code that is is the
    // only difference between the platforms.
    public static bool IsContention(IOException exception)
    {
        return exception.HResult == (OperatingSystem.IsWindows() ? WindowsSharingViolation
            : OperatingSystem.IsMacOS() || OperatingSystem.IsFreeBSD() ? BsdWouldBlock : LinuxWouldBlock);
    }

    public static FileStream Acquire(string path, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return Open(path);
            }
            catch (IOException exception) when (IsContention(exception))
            {
                // Blocks the calling thread between attempts; AcquireAsync waits without blocking
                // instead.
                Thread.Sleep(25);
            }
        }
    }

    public static async Task<FileStream> AcquireAsync(string path, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return Open(path);
            }
            catch (IOException exception) when (IsContention(exception))
            {
                // Passing the token lets cancellation end the wait itself, not only the next loop
                // check.
                await Task.Delay(25, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
