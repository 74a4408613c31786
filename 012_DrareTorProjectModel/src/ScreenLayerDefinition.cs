/*
 * Mutable screen layer: the constructor rejects a null, empty or whitespace id or name, and a new
 * layer starts visible, unlocked and at order zero.
 */
namespace DrareTor.ProjectModel;

public sealed class ScreenLayerDefinition
{
    public ScreenLayerDefinition(String id, String name) { ArgumentException.ThrowIfNullOrWhiteSpace(id, nameof(id)); ArgumentException.ThrowIfNullOrWhiteSpace(name, nameof(name)); Id = id; Name = name; }
    public String Id { get; set; }
    public String Name { get; set; }
    public Int32 Order { get; set; }
    public Boolean Visible { get; set; } = true;
    public Boolean Locked { get; set; }
}
