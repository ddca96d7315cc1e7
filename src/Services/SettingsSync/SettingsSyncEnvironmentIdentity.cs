/*
 * Builds the identity of this install from machine name, OS, normalized home path and a hashed
 * machine id, and decides whether a stored environment file belongs to it. LoadOrCreate runs
 * inside store.Locked: it reads the stored environment and reuses it when Matches succeeds,
 * filling a blank name and updating machine name and hash, with a write only when one of those two
 * differs. Otherwise it writes a new environment with a fresh id and clears any pending outbox
 * entries. Matching needs the same machine, an ordinal-equal OS string and an equal normalized
 * home path.
 */
using Galvolia.Logging;

using Microsoft.Extensions.Logging;

namespace Galvolia.Api.Services.SettingsSync;

/// Identifies this OS user's environment by machine, OS and home path.
internal sealed record SettingsSyncEnvironmentIdentity(
    string MachineName,
    string? MachineIdHash,
    string Os,
    string HomePath,
    string DefaultName)
{
    /// machineId is the OS's own id; without it, matching falls back to the machine name.
    public static SettingsSyncEnvironmentIdentity Create(
        string machineName, string os, string homePath, string? machineId = null)
    {
        // The home path is normalized here, so the stored value and the value later compared in
        // Matches share one form.
        return new(
            MachineName: machineName,
            MachineIdHash: SettingsSyncMachineId.Hash(machineId),
            Os: os,
            HomePath: NormalizeHomePath(homePath),
            DefaultName: NativeOAuthClient.DeviceName(machineName));
    }

    /// Reads the machine id itself unless a reader is given.
    public static SettingsSyncEnvironmentIdentity ForThisMachine(
        string homePath, Func<string?>? readMachineId = null)
    {
        // The machine id reader is called once per call, and the platform name from
        // CurrentPlatform.ToString() becomes Os, which Matches compares ordinally.
        return Create(
            Environment.MachineName,
            ContextCommandManager.CurrentPlatform.ToString(),
            homePath,
            (readMachineId ?? SettingsSyncMachineId.Read)());
    }

    public static string OsDisplayName(string os)
    {
        // The lookup ignores case, so "osx" and "OSX" both give "macOS", while an unlisted value
        // such as "FreeBSD" is returned unchanged.
        return os.ToUpperInvariant() switch
        {
            "WINDOWS" => "Windows",
            "OSX" => "macOS",
            "LINUX" => "Linux",
            _ => os,
        };
    }

    /// Same machine, same OS and same HOME; a relocated HOME does not match.
    public bool Matches(SettingsSyncEnvironmentFile file)
    {
        // The OS strings must match exactly, so "Windows" and "windows" count as different
        // environments.
        if (!IsSameMachine(file) || !string.Equals(file.Os, Os, StringComparison.Ordinal))
        {
            return false;
        }

        // HOME compares case-sensitively only on Linux.
        return string.Equals(
            NormalizeHomePath(file.HomePath),
            HomePath,
            OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }

    private bool IsSameMachine(SettingsSyncEnvironmentFile file)
    {
        // The hashes decide only when both sides have one; if either is missing, the machine names
        // are compared ignoring case, so "DESKTOP-1" matches "desktop-1". When both hashes are
        // present the machine name is ignored, so a renamed machine still matches.
        return MachineIdHash is null || string.IsNullOrEmpty(file.MachineIdHash)
            ? string.Equals(file.MachineName, MachineName, StringComparison.OrdinalIgnoreCase)
            : string.Equals(file.MachineIdHash, MachineIdHash, StringComparison.Ordinal);
    }

    internal static string NormalizeHomePath(string? path)
    {
        // Null or blank gives ""; otherwise the path is made absolute and a trailing separator is
        // trimmed, so "/home/ann/" becomes "/home/ann", while a root such as "/" keeps its
        // separator.
        return string.IsNullOrWhiteSpace(path)
            ? ""
            : Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    // A HOME that no longer matches the stored environment gets a new one, and the old outbox is dropped.
    internal static SettingsSyncEnvironmentFile LoadOrCreate(
        SettingsSyncLocalStore store,
        SettingsSyncEnvironmentIdentity identity)
    {
        return store.Locked(() =>
        {
            var file = store.ReadEnvironment();
            // A stored file with a null or empty Id is treated like a missing one and replaced,
            // even if its other fields would match.
            if (file is { Id.Length: > 0 } && identity.Matches(file))
            {
                // A blank name gets the default name.
                if (string.IsNullOrWhiteSpace(file.Name))
                {
                    file.Name = identity.DefaultName;
                }

                // The stored machine id hash is kept only when this machine has none.
                var machineIdHash = identity.MachineIdHash ?? file.MachineIdHash;
                // A stored hash survives when this machine has none, so usually only a changed
                // machine name triggers a write, for example a change of case, which matching
                // ignored.
                if (file.MachineIdHash != machineIdHash || file.MachineName != identity.MachineName)
                {
                    file.MachineIdHash = machineIdHash;
                    file.MachineName = identity.MachineName;
                    store.WriteEnvironment(file);
                }

                return file;
            }

            // The "D" format gives the hyphenated 36-character form of the GUID.
            var fresh = new SettingsSyncEnvironmentFile
            {
                Id = Guid.NewGuid().ToString("D"),
                MachineName = identity.MachineName,
                MachineIdHash = identity.MachineIdHash,
                Os = identity.Os,
                HomePath = identity.HomePath,
                Name = identity.DefaultName,
            };

            // The new environment is written before the outbox is cleared.
            store.WriteEnvironment(fresh);

            // The old changes belong to the previous environment.
            var outbox = store.ReadOutbox();
            if (outbox.Entries.Count > 0)
            {
                outbox.Entries.Clear();
                store.WriteOutbox(outbox);
            }

            // A non-null file here means a stored environment existed but had no Id or did not
            // match; a first run with nothing stored logs nothing.
            if (file is not null)
            {
                Log.CreateLogger<SettingsSyncEnvironmentFile>().LogInformation(
                    "This home was settings sync environment {Previous}; it is a new environment {Id} here.",
                    file.Id,
                    fresh.Id);
            }

            return fresh;
        });
    }
}
