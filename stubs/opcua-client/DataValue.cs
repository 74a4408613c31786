// Stand-in for Opc.Ua.DataValue, NodeClass and ReferenceDescription of the OPC Foundation .NET stack.
namespace Opc.Ua;

/// <summary>A node's value as the server read it.</summary>
public sealed record DataValue(object? Value, StatusCode StatusCode, DateTime SourceTimestamp);

public enum NodeClass
{
    Object = 1,
    Variable = 2,
}

/// <summary>One node found by Browse, with the data type and write access the browse view shows.</summary>
public sealed record ReferenceDescription(NodeId NodeId, string BrowseName, string DisplayName, NodeClass NodeClass, string DataType, bool Writable);
