/*
 * Positional record describing an industrial component: text fields, recommended and minimum
 * sizes, and read-only lists. Record equality compares those lists by reference, not by content.
 */
using System.Collections.Generic;

namespace DrareTor.ProjectModel;

public sealed record IndustrialComponentDescriptor(
    string Id,
    string Name,
    string Category,
    string Description,
    string Keywords,
    double RecommendedWidth,
    double RecommendedHeight,
    double MinimumWidth,
    double MinimumHeight,
    IReadOnlyList<string> Parameters,
    IReadOnlyList<string> BindingSlots,
    IReadOnlyList<IndustrialState> SupportedStates,
    IReadOnlyList<string> CommandCapabilities);
