/*
 * Immutable snapshot of one command's settings and its mapped action.
 */
using System.Collections.Generic;

namespace DrareTor.Studio.Services.Agent;

/// <summary>
/// Record equality compares ActionTypes by list reference, not by its contents.
/// </summary>
public sealed record ComponentCommandState(
    string Name,
    string DisplayName,
    string Description,
    string Kind,
    bool Required,
    string Confirmation,
    string AuthorizationRole,
    bool Mapped,
    string ActionId,
    IReadOnlyList<string> ActionTypes,
    bool Enabled);
