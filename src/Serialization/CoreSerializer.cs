/*
 * Turns a configuration section into a JSON object of its settings and fills one back from such an
 * object, through System.Text.Json. A culture is written as its name.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

using Galvolia.Configuration;

namespace Galvolia.Serialization;

internal static class CoreSerializer
{
    public static JsonObject SerializeToJsonObject(ConfigurationBase config)
    {
        JsonObject result = [];
        foreach ((string name, Reactive.Bindings.IReactiveProperty property) in config.Settings)
            result[name] = property.Value is CultureInfo culture ? culture.Name : JsonSerializer.SerializeToNode(property.Value);
        return result;
    }

    /// <summary>Members the JSON does not name keep their value; a value that cannot be read is recorded as a failure.</summary>
    public static void PopulateFromJsonObject(ConfigurationBase config, Type type, JsonObject json)
    {
        foreach ((string name, Reactive.Bindings.IReactiveProperty property) in config.Settings)
        {
            if (!json.TryGetPropertyValue(name, out JsonNode? node))
                continue;
            try
            {
                Type valueType = type.GetProperty(name)!.PropertyType.GetGenericArguments()[0];
                property.Value = valueType == typeof(CultureInfo)
                    ? CultureInfo.GetCultureInfo(node!.GetValue<string>())
                    : node.Deserialize(valueType) ?? throw new JsonException($"{name} cannot be null.");
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException or CultureNotFoundException or NullReferenceException)
            {
                config.AddDeserializeFailure(name, exception);
            }
        }
    }
}
