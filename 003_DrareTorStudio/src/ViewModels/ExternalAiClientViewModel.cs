/*
 * Wraps an external AI client adapter for display. The constructor runs the adapter's detection
 * once and copies its capabilities reference, then builds a localized label and status string from
 * them. The other members only read those stored values, so later changes in detection are not
 * reflected until a new instance is created.
 */
using System.Collections.Generic;
using DrareTor.Studio.Services.Ai;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.ViewModels;

public sealed class ExternalAiClientViewModel
{
    public ExternalAiClientViewModel(IExternalAiClientAdapter adapter)
    {
        Adapter = adapter;
        Detection = adapter.Detect();
        Capabilities = adapter.Capabilities;
        Label = LocalizationService.Get(adapter.DisplayNameKey);
        // When the client is found, the status shows the first non-null of executable, detail and
        // label. For example, a detection with no executable but a detail shows the detail in the
        // found format.
        Status = Detection.Found
            ? LocalizationService.Get("ExternalAiClientFoundFormat", Detection.Executable ?? Detection.Detail ?? Label)
            : LocalizationService.Get("ExternalAiClientNotFound");
    }

    public IExternalAiClientAdapter Adapter { get; }

    public ExternalAiClientDetection Detection { get; }

    public ExternalAiClientCapabilities Capabilities { get; }

    public string Id => Adapter.Id;

    public string Label { get; }

    public string Status { get; }

    public bool Found => Detection.Found;

    /// <summary>
    /// A new array is built and localized on every read. It holds seven lines in fixed order.
    /// </summary>
    public IReadOnlyList<string> CapabilityLines => new[]
    {
        Capability("ExternalAiCapabilityMcp", Capabilities.SupportsMcp),
        Capability("ExternalAiCapabilityProjectFolder", Capabilities.SupportsProjectFolder),
        Capability("ExternalAiCapabilityOpenApplication", Capabilities.SupportsOpenApplication),
        Capability("ExternalAiCapabilityOpenProject", Capabilities.SupportsOpenProject),
        Capability("ExternalAiCapabilityCreateSession", Capabilities.SupportsCreateSession),
        Capability("ExternalAiCapabilityMachineConfiguration", Capabilities.SupportsMachineConfiguration),
        Capability("ExternalAiCapabilityProjectRouting", Capabilities.SupportsAutomaticProjectRouting)
    };

    public bool CanOpenApplication => Capabilities.SupportsOpenApplication;

    public bool CanOpenProject => Capabilities.SupportsOpenProject;

    public bool CanCreateSession => Capabilities.SupportsCreateSession;

    public bool CanConfigureMachine => Capabilities.SupportsMachineConfiguration;

    public override string ToString() => Label;

    /// <summary>
    /// The capability name is localized first and then inserted into the yes or no format.
    /// </summary>
    private static string Capability(string key, bool supported)
        => LocalizationService.Get(supported ? "ExternalAiCapabilityYesFormat" : "ExternalAiCapabilityNoFormat", LocalizationService.Get(key));
}
