/*
 * Shared serializer options with web defaults: camelCase names and case-insensitive reading.
 */
using System.Text.Json;

namespace ZallaVan.Protocol;

public static class ZallaVanJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
    };
}
