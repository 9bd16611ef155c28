using System.Text.Json;
using ZallaVan.Protocol;

namespace ZallaVan.Service;

/// <summary>
/// The operator's config.json: the enabled share paths, share-caching enforcement and, optionally,
/// limits that override <see cref="ServiceConfig.Default"/>.
/// </summary>
public sealed record ServiceSettings
{
    /// <summary>Local folders under which workbooks may become rooms; none by default.</summary>
    public string[] EnabledPaths { get; init; } = [];

    public bool RequireCachingModeNone { get; init; } = true;

    public ServiceConfig? Limits { get; init; }

    /// <summary>Reads the settings file; a missing file gives the defaults.</summary>
    public static ServiceSettings Load(string path)
    {
        if (!File.Exists(path)) return new ServiceSettings();
        return JsonSerializer.Deserialize<ServiceSettings>(File.ReadAllText(path), ZallaVanJson.Options)
            ?? new ServiceSettings();
    }

    /// <summary>The limits the file names, or the defaults.</summary>
    public ServiceConfig ToServiceConfig() => Limits ?? ServiceConfig.Default;
}
