/*
 * Value-equal reference to a port on a node, printed as NodeId.PortId, for example "pump1.out".
 */
namespace DrareTor.ProjectModel;

public sealed record ProcessPortReference(string NodeId, string PortId)
{
    public override string ToString() => $"{NodeId}.{PortId}";
}
