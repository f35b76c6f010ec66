/*
 * Extensions that let JSON reading tolerate a missing property or a non-array value. A missing
 * property gives a default JsonElement, whose ValueKind is Undefined. A non-array value enumerates
 * as empty.
 */
using System.Text.Json;

namespace JalsaLio.Native.Services;

internal static class JsonElementExtensions
{
    public static JsonElement GetPropertyOrDefault(this JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var value) ? value : default;
    }

    public static IEnumerable<JsonElement> EnumerateArrayOrEmpty(this JsonElement element)
    {
        return element.ValueKind == JsonValueKind.Array
            ? element.EnumerateArray()
            : Array.Empty<JsonElement>();
    }
}
