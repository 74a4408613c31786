// Stand-in for Opc.Ua.NodeId of the OPC Foundation .NET stack: parses and prints the OPC UA node id text form.
using System.Globalization;

namespace Opc.Ua;

/// <summary>An OPC UA node id: <c>[ns=N;|nsu=URI;](i=number|s=text|g=guid|b=base64)</c>.</summary>
public sealed class NodeId
{
    private NodeId(ushort namespaceIndex, string? namespaceUri, char idType, string identifier)
    {
        NamespaceIndex = namespaceIndex;
        NamespaceUri = namespaceUri;
        IdType = idType;
        Identifier = identifier;
    }

    public ushort NamespaceIndex { get; }

    public string? NamespaceUri { get; }

    /// <summary>i, s, g or b.</summary>
    public char IdType { get; }

    /// <summary>
    /// Identifier is kept as text for every id type, whereas Opc.Ua.NodeId holds a uint, string,
    /// Guid or byte array.
    /// </summary>
    public string Identifier { get; }

    public static NodeId Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var rest = text.Trim();
        ushort index = 0;
        string? uri = null;
        if (rest.StartsWith("ns=", StringComparison.Ordinal) || rest.StartsWith("nsu=", StringComparison.Ordinal))
        {
            var end = rest.IndexOf(';');
            if (end < 0)
            {
                throw Invalid(text, "the namespace is not followed by ';'");
            }

            var prefix = rest[..end];
            if (prefix.StartsWith("nsu=", StringComparison.Ordinal))
            {
                uri = prefix[4..];
                if (uri.Length == 0)
                {
                    throw Invalid(text, "the namespace URI is empty");
                }
            }
            else if (!ushort.TryParse(prefix[3..], NumberStyles.None, CultureInfo.InvariantCulture, out index))
            {
                throw Invalid(text, "the namespace index is not a number from 0 to 65535");
            }

            rest = rest[(end + 1)..];
        }

        if (rest.Length < 3 || rest[1] != '=')
        {
            throw Invalid(text, "expected i=, s=, g= or b= after the namespace");
        }

        var identifier = rest[2..];
        var valid = rest[0] switch
        {
            'i' => uint.TryParse(identifier, NumberStyles.None, CultureInfo.InvariantCulture, out _),
            's' => true,
            'g' => Guid.TryParse(identifier, out _),
            'b' => Convert.TryFromBase64String(identifier, new byte[identifier.Length], out _),
            _ => false,
        };
        if (!valid)
        {
            throw Invalid(text, $"'{identifier}' is not a valid {rest[0]}= identifier");
        }

        return new NodeId(index, uri, rest[0], identifier);
    }

    public override string ToString() =>
        (NamespaceUri is not null ? $"nsu={NamespaceUri};" : NamespaceIndex != 0 ? $"ns={NamespaceIndex};" : string.Empty) + $"{IdType}={Identifier}";

    private static ServiceResultException Invalid(string text, string reason) =>
        new(StatusCodes.BadNodeIdInvalid, $"'{text}' is not a node id: {reason}.");
}
