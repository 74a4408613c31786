using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using DrareTor.ProjectModel;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// A change opened for the human's decision.
/// </summary>
public sealed record SubmittedReview(
    string ProjectId,
    string ProjectPath,
    string RevisionToken,
    DateTimeOffset SubmittedAtUtc,
    AgentChangeSet ChangeSet);

/// <summary>
/// Opened reviews, on disk, one file per change set, so a corrupt file cannot take the
/// rest with it.
/// </summary>
public sealed class AgentReviewStore
{
    private static readonly JsonSerializerOptions Format = new(AgentOperationCodec.Options) { WriteIndented = true };

    public AgentReviewStore(string root)
    {
        Root = root ?? throw new ArgumentNullException(nameof(root));
    }

    public string Root { get; }

    public string PathFor(string changeSetId) => Path.Combine(Root, changeSetId + ".json");

    /// <summary>
    /// Writes the review synchronously, through a staging file that replaces the record.
    /// </summary>
    public bool Save(SubmittedReview review, out string? error)
    {
        error = null;
        if (!SafeId(review.ChangeSet.Id))
        {
            error = "Invalid change set identifier.";
            return false;
        }

        try
        {
            Directory.CreateDirectory(Root);
            var destination = PathFor(review.ChangeSet.Id);
            var staging = destination + ".tmp";
            File.WriteAllText(staging, JsonSerializer.Serialize(review, Format));
            File.Move(staging, destination, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or JsonException)
        {
            error = exception.Message;
            return false;
        }
    }

    public void Remove(string? changeSetId)
    {
        if (string.IsNullOrWhiteSpace(changeSetId) || !SafeId(changeSetId))
            return;
        try
        {
            var path = PathFor(changeSetId);
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A record that cannot be deleted now is left in place.
        }
    }

    /// <summary>
    /// The reviews recorded for <paramref name="projectId"/>, oldest first. A file that cannot be
    /// read or parsed is skipped, so it cannot take the rest with it.
    /// </summary>
    public IEnumerable<SubmittedReview> Read(string projectId)
    {
        if (!Directory.Exists(Root))
            return [];
        var reviews = new List<SubmittedReview>();
        foreach (var path in Directory.EnumerateFiles(Root, "*.json"))
        {
            try
            {
                var review = JsonSerializer.Deserialize<SubmittedReview>(File.ReadAllText(path), Format);
                if (review?.ChangeSet is not null && SafeId(review.ChangeSet.Id) && Matches(review.ProjectId, projectId))
                    reviews.Add(review);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
            {
                // A corrupt or unreadable record is left alone.
            }
        }
        return reviews.OrderBy(review => review.SubmittedAtUtc).ToArray();
    }

    private static bool Matches(string recordedProjectId, string projectId)
    {
        if (string.IsNullOrWhiteSpace(projectId))
            return false;
        return string.Equals(recordedProjectId, projectId, StringComparison.OrdinalIgnoreCase)
            // Opened before the project had an identity of its own.
            || string.IsNullOrWhiteSpace(recordedProjectId);
    }

    private static bool SafeId(string id)
        => !string.IsNullOrWhiteSpace(id) && id.StartsWith("cs_", StringComparison.Ordinal)
            && id.All(character => char.IsAsciiLetterOrDigit(character) || character == '_');
}
