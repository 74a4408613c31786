/*
 * Plain data records: one versioned change applied to a MetaProject, and the outcome of a
 * migration run.
 */
using System;
using System.Collections.Generic;
using DrareTor.ProjectModel;

namespace DrareTor.ProjectSystem;

/// <summary>
/// Apply returns nothing, so a step takes effect only by changing the MetaProject passed in.
/// </summary>
public sealed record ProjectSchemaMigrationStep(
    string From,
    string To,
    string Name,
    Action<MetaProject> Apply);

public sealed record ProjectSchemaMigrationResult(
    bool Success,
    string SourceVersion,
    string EffectiveVersion,
    IReadOnlyList<string> AppliedSteps,
    string? Error);
