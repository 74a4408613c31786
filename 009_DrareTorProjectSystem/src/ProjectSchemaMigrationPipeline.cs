/*
 * Upgrades a project in place from any supported schema version to "1.0" by following a chain of
 * steps, each keyed by the version it starts from. Migrate finds the step whose From matches the
 * current version, applies it, records a label and moves to its To version. The project's
 * SchemaVersion is written only when the chain reaches "1.0"; unsupported versions, gaps and
 * runaway chains come back as a failed result. Only the 0.3 to 0.4 step changes project content.
 */
namespace DrareTor.ProjectSystem;

public static class ProjectSchemaMigrationPipeline
{
    /// <summary>
    /// Migrate looks steps up by From rather than by position, so each From should appear once;
    /// FirstOrDefault takes the first match.
    /// </summary>
    public static IReadOnlyList<ProjectSchemaMigrationStep> Steps { get; } =
    [
        new("0.1", "0.2", "Schema 0.2 defaults", NoOp),
        new("0.2", "0.3", "Schema 0.3 defaults", NoOp),
        new(
            "0.3",
            "0.4",
            "Engineering model: legacy tag addresses become connections and devices",
            project => ProjectEngineeringMigration.UpgradeLegacyTagAddresses(project)),
        new("0.4", "0.5", "Project style defaults", NoOp),
        new("0.5", "0.6", "Schema 0.6 defaults", NoOp),
        new("0.6", "0.7", "Schema 0.7 defaults", NoOp),
        new("0.7", "0.8", "Schema 0.8 defaults", NoOp),
        new("0.8", "0.9", "Schema 0.9 defaults", NoOp),
        new("0.9", "1.0", "Schema 1.0 defaults", NoOp)
    ];

    public static ProjectSchemaMigrationResult Migrate(
        DrareTor.ProjectModel.MetaProject project,
        string sourceVersion)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceVersion);

        var applied = new List<string>();
        if (!DrareTor.ProjectModel.ProjectSchema.IsSupported(sourceVersion))
        {
            return new ProjectSchemaMigrationResult(
                false,
                sourceVersion,
                sourceVersion,
                applied,
                $"Schema version '{sourceVersion}' is not supported.");
        }

        var current = sourceVersion;
        // For example, a project at "0.3" runs 0.3->0.4, then six defaults steps, and ends at
        // "1.0" with seven labels. A project already at "1.0" succeeds with no steps applied.
        while (!string.Equals(current, "1.0", StringComparison.Ordinal))
        {
            var step = Steps.FirstOrDefault(candidate =>
                string.Equals(candidate.From, current, StringComparison.Ordinal));
            if (step is null)
            {
                return new ProjectSchemaMigrationResult(
                    false,
                    sourceVersion,
                    current,
                    applied,
                    $"No migration step is registered from schema version '{current}'.");
            }

            step.Apply(project);
            applied.Add($"{step.From}->{step.To}: {step.Name}");
            current = step.To;
            // This guards against a cycle: with nine steps, a tenth application stops the loop.
            // The step has already run by then.
            if (applied.Count > Steps.Count)
            {
                return new ProjectSchemaMigrationResult(
                    false,
                    sourceVersion,
                    current,
                    applied,
                    "The schema migration chain did not terminate.");
            }
        }

        // On any earlier failure the project may already hold changes from applied steps, but
        // SchemaVersion keeps its old value.
        project.SchemaVersion = current;
        return new ProjectSchemaMigrationResult(true, sourceVersion, current, applied, null);
    }

    /// <summary>
    /// This step only rejects a null project and leaves its data unchanged.
    /// </summary>
    private static void NoOp(DrareTor.ProjectModel.MetaProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
    }
}
