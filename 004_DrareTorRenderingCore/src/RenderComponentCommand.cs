/*
 * Immutable record bundling one component's rendering settings with its HMI action definitions.
 */
using System.Collections.Generic;
using DrareTor.ProjectModel;

namespace DrareTor.Rendering.Core;

/// <summary>
/// Record equality compares the Actions list by reference, not by its contents.
/// </summary>
public sealed record RenderComponentCommand(
    string Name,
    string DisplayName,
    string Kind,
    string Confirmation,
    bool Mapped,
    string? ActionId,
    bool ConfirmOperator,
    IReadOnlyList<HmiActionDefinition> Actions,
    string? ComponentId = null)
{
}
