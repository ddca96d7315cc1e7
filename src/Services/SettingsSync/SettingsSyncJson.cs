using System.Text.Json.Nodes;

namespace Galvolia.Api.Services.SettingsSync;

/// <summary>JSON helpers of settings sync.</summary>
internal static class SettingsSyncJson
{
    /// <summary>Structural equality; two nulls are equal.</summary>
    public static bool DeepEquals(JsonNode? left, JsonNode? right) => JsonNode.DeepEquals(left, right);
}
