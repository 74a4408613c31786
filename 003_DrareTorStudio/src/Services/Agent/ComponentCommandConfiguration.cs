/*
 * Immutable record pairing a command name with its mapping definition.
 */
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services.Agent;

public sealed record ComponentCommandConfiguration(
    string Command,
    ComponentCommandMappingDefinition Mapping);
