namespace Galvolia.Configuration;

/// <summary>Where a synced setting's value applies.</summary>
internal enum SettingSyncScope
{
    /// <summary>One shared value, which an environment may override.</summary>
    All,

    /// <summary>Each environment keeps its own value.</summary>
    OwnEnvironmentOnly,
}
