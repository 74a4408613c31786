/*
 * Turns an agent bridge record into display text for one external AI instance, with the current
 * instance marked by a suffix.
 */
using DrareTor.Studio.Services.Agent;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.ViewModels;

public sealed class ExternalAiInstanceViewModel
{
    public ExternalAiInstanceViewModel(AgentBridgeRecord record, bool isCurrent)
    {
        InstanceId = record.InstanceId;
        IsCurrent = isCurrent;
        // Falls back to the instance id when the project path is null, empty or whitespace.
        Detail = string.IsNullOrWhiteSpace(record.ProjectPath) ? record.InstanceId : record.ProjectPath;
        Label = isCurrent ? $"{record.InstanceId} — {LocalizationService.Get("ExternalAiInstanceCurrentSuffix").Trim()}" : record.InstanceId;
    }

    public string InstanceId { get; }

    public bool IsCurrent { get; }

    public string Label { get; }

    public string Detail { get; }

    public override string ToString() => Label;
}
