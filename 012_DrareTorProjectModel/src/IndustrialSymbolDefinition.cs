/*
 * Models a symbol as path layers and derives one path and fill flag from them.
 */
namespace DrareTor.ProjectModel;

public sealed record IndustrialSymbolLayerDefinition(
    IndustrialSymbolLayerRole Role,
    string PathData,
    bool FillEnabled);

public sealed record IndustrialSymbolDefinition(
    string Id,
    string DisplayNameRu,
    string DisplayNameEn,
    string CategoryRu,
    string CategoryEn,
    double DefaultWidth,
    double DefaultHeight,
    IReadOnlyList<IndustrialSymbolLayerDefinition> Layers)
{
    /// <summary>
    /// Space-joined in list order; no layers yields an empty string.
    /// </summary>
    public string PathData => string.Join(' ', Layers.Select(layer => layer.PathData));

    /// <summary>
    /// Only Body-role layers can turn fill on.
    /// </summary>
    public bool FillEnabled => Layers.Any(layer => layer.Role == IndustrialSymbolLayerRole.Body && layer.FillEnabled);
}
