/*
 * Immutable description of one node kind for an agent: its default size, allowed actions and
 * events, write behaviour and properties.
 */
namespace DrareTor.Studio.Services.Agent;

public sealed record AgentNodeSchema(string Kind, string DisplayName, string Category, string Description, bool Creatable,
    double DefaultWidth, double DefaultHeight, IReadOnlyList<string> ActionTypes, IReadOnlyList<string> EventTypes,
    string WriteSemantics, IReadOnlyList<AgentNodeProperty> Properties);
