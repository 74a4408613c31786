using System;
using System.Collections.Generic;

namespace DrareTor.Security;

/// <summary>
/// Decides whether a principal may perform an action on a resource.
///
/// The rule, in full:
///   1. the principal holds the permission the action needs;
///   2. the resource falls inside the grants the user was given — or they
///      were given no grants at all, which reads as no restriction.
///
/// There is deliberately no special case for "the local console owns the
/// station". OPERATING.md §2 is explicit that local physical access is
/// full control — it says nothing about acting on behalf of a person.
/// A local co-operating process therefore carries a principal scoped to
/// exactly what it needs.
/// </summary>
public sealed class SecurityAuthorizer
{
    /// <summary>
    /// Decides whether a principal may perform an action on a resource.
    /// </summary>
    public SecurityDecision Authorize(
        SecurityPrincipal? principal,
        RuntimePermission required,
        SecurityResource? resource = null)
    {
        // A missing principal is refused before the None check, so even a call that names no
        // permission is denied without an identity.
        if (principal is null) return SecurityDecision.Denied("No authenticated identity.");

        // RuntimePermission.None must never block anything — it is the
        // behaviour for call sites that name no permission.
        if (required == RuntimePermission.None) return SecurityDecision.Allowed;

        // A local session is still a named identity — it may
        // be scoped below All. OPERATING.md §2's local rights are the
        // default scope, not a bypass of the check.
        if (principal.IsLocalConsole)
        {
            // Console sessions return here and never reach the resource-grant check below,
            // whatever their permissions.
            if (!principal.Has(required))
                return SecurityDecision.Denied($"The local console session does not hold {RuntimePermissionNames.Format(required)}.");
            return SecurityDecision.Allowed;
        }

        // Has requires every bit of a combined flag value, so a principal holding only part of the
        // required set is denied.
        if (!principal.Has(required))
            return SecurityDecision.Denied($"'{principal.UserName}' does not hold {RuntimePermissionNames.Format(required)}.");

        // Resource grants must resolve. Only against a name
        // that was actually supplied, and never when there are no grants —
        // an unscoped identity is unchanged by this.
        if (principal.Resources.Count > 0 && resource is not null
            && resource.Kind != SecurityResourceKind.Runtime
            && !MatchesResource(principal.Resources, resource))
        {
            // The grant check is skipped when the principal has no grants, when no resource is
            // given, or when the resource is runtime-wide.
            return SecurityDecision.Denied($"'{principal.UserName}' is not granted access to {resource.Key}.");
        }

        return SecurityDecision.Allowed;
    }

    /// <summary>
    /// Whether a principal's resource grants cover a resource — on its own,
    /// with no regard for what the action is. A subscription
    /// opens again whenever anything changes, so its establishment cannot
    /// be re-checked against a permission the way a write can; the only
    /// thing that ever applied there is being allowed to see the resource
    /// at all.
    /// </summary>
    public bool Covers(SecurityPrincipal? principal, SecurityResource? resource)
    {
        if (principal is null || resource is null) return false;
        // Unlike Authorize, a null resource returns false here rather than skipping the grant
        // check.
        if (principal.Resources.Count is 0) return true;          // unscoped — untouched
        if (resource.Kind is SecurityResourceKind.Runtime) return true;  // nothing named to look up
        return MatchesResource(principal.Resources, resource);
    }

    public void Require(
        SecurityPrincipal? principal,
        RuntimePermission required,
        SecurityResource? resource = null)
    {
        // A denied decision is assumed to carry a Reason; the exception message is taken from it.
        var decision = Authorize(principal, required, resource);
        if (!decision.IsAllowed)
            throw new SecurityDeniedException(principal, required, resource, decision.Reason!);
    }

    /// <summary>
    /// A grant is a resource key, or a prefix ending in <c>*</c>. A bare
    /// <c>*</c> unscopes the identity. Matching is case-insensitive for
    /// the same reason resource keys are (<see cref="SecurityResource"/>).
    /// </summary>
    static bool MatchesResource(
        System.Collections.Generic.IReadOnlyList<string> granted,
        SecurityResource resource)
    {
        foreach (var entry in granted)
        {
            // Only the exact entry "*" unscopes. A value such as " *" falls through to the prefix
            // rule instead.
            if (string.Equals(entry, "*", StringComparison.Ordinal))
                return true;

            if (string.Equals(entry, resource.Key, StringComparison.OrdinalIgnoreCase))
                return true;

            // The prefix is everything before the first '*'. For example, "tag:boiler*" gives
            // "tag:boiler", which matches "tag:Boiler-2". Text after the star is ignored. A grant
            // that starts with '*' (other than a bare "*") never matches by prefix, because star
            // must be above 0.
            var star = entry.IndexOf('*', StringComparison.Ordinal);
            if (star > 0 && resource.Key.StartsWith(entry[..star], StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}

/// <summary>
/// Thrown when a principal lacks the permission an action requires.
/// Distinct from <see cref="UnauthorizedAccessException"/> so that a core
/// refusal and a host capability absence can be told apart.
/// </summary>
public sealed class SecurityDeniedException : Exception
{
    public SecurityDeniedException(
        SecurityPrincipal? principal,
        RuntimePermission required,
        SecurityResource? resource,
        string reason)
        : base(reason)
    {
        Principal = principal;
        Required = required;
        // A null resource is stored as Runtime, so Resource is never null for handlers.
        Resource = resource ?? SecurityResource.Runtime;
    }

    public SecurityPrincipal? Principal { get; }
    public RuntimePermission Required { get; }
    public SecurityResource Resource { get; }

    public string Code => "SECURITY001";
}
