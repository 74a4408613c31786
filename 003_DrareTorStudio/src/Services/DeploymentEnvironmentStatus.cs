/*
 * Bundles an environment's release, service, port listener, backup and capability status into one
 * immutable value.
 */
using System.Collections.Generic;
using DrareTor.ProjectPackaging;

namespace DrareTor.Studio.Services;

/// <summary>
/// Generated record equality compares both lists by reference, not element by element.
/// </summary>
public sealed record DeploymentEnvironmentStatus(
    DeploymentReleaseStatus Release,
    DeploymentServiceStatus Service,
    IReadOnlyList<DeploymentPortListenerStatus> PortListeners,
    bool HasDeploymentState,
    IReadOnlyList<string> AvailableBackups,
    DeploymentCapabilities Capabilities);
