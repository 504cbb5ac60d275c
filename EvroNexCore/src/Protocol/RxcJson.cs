/*
 * Shared JSON settings: camelCase names on write, case-insensitive matching on read, and nesting
 * capped at eight levels.
 */
using System.Text.Json;

namespace EvroNex.Core.Protocol;

public static class RxcJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        MaxDepth = 8
    };
}
