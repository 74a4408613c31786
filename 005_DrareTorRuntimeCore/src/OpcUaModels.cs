/*
 * Parses and validates combined OPC UA addresses written as endpoint|NodeId, and defines records
 * for read results, monitoring requests, monitored values, subscription termination and browse
 * results. TryParse splits on the first pipe, checks the endpoint scheme, turns a security query
 * option into a flag, and validates the NodeId before building the address.
 */
using DrareTor.Runtime.Core;

namespace DrareTor.Runtime.Core;

public sealed record OpcUaAddress(string EndpointUrl, string NodeId, bool UseSecurity)
{
    public static bool TryParse(string? value, out OpcUaAddress? address, out string? error)
    {
        address = null;
        error = null;
        var split = value?.IndexOf('|') ?? -1;
        if (split <= 0 || split == value!.Length - 1)
        {
            error = "Expected OPC UA address in the form opc.tcp://host:4840|ns=2;s=NodeId.";
            return false;
        }

        if (!Uri.TryCreate(value[..split], UriKind.Absolute, out var endpoint) || !endpoint.Scheme.Equals("opc.tcp", StringComparison.OrdinalIgnoreCase))
        {
            error = "OPC UA endpoint must use the opc.tcp scheme.";
            return false;
        }

        var useSecurity = true;
        var builder = new UriBuilder(endpoint);
        var query = endpoint.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
        var endpointOptions = new List<string>();
        foreach (var item in query)
        {
            var pair = item.Split('=', 2);
            if (Uri.UnescapeDataString(pair[0]).Equals("security", StringComparison.OrdinalIgnoreCase))
            {
                // Only an explicit security=none turns security off; a bare "security" or any
                // other value keeps it on. Every other query item stays on the endpoint.
                useSecurity = pair.Length != 2 || !Uri.UnescapeDataString(pair[1]).Equals("none", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                endpointOptions.Add(item);
            }
        }

        builder.Query = string.Join('&', endpointOptions);
        try
        {
            // The parsed NodeId is discarded; the call only validates, and the original text is
            // what gets stored.
            _ = Opc.Ua.NodeId.Parse(value[(split + 1)..]);
        }
        catch (Exception ex)
        {
            error = $"Invalid OPC UA NodeId: {ex.Message}";
            return false;
        }

        address = new OpcUaAddress(builder.Uri.ToString().TrimEnd('/'), value[(split + 1)..], useSecurity);
        return true;
    }
}

public sealed record OpcUaReadValue(object? Value, DateTimeOffset TimestampUtc, string? Error = null)
{
    /// <summary>
    /// Success is true exactly when no error message was set.
    /// </summary>
    public bool Success => Error is null;
}

public sealed record OpcUaMonitoredItemRequest(string TagId, OpcUaAddress Address, int SamplingIntervalMs);

public sealed record OpcUaMonitoredValue(string TagId, object? Value, TagQuality Quality, DateTimeOffset TimestampUtc, string? Error = null);

public sealed record OpcUaSubscriptionTermination(string Error);

public sealed record OpcUaBrowseNode(string NodeId, string NamespaceUri, string BrowsePath, string DisplayName, string DataType, bool Writable, bool IsVariable);
