using DrareTor.Studio.Infrastructure;
using DrareTor.Studio.Services;

namespace DrareTor.Studio.ViewModels;

/// <summary>One value-binding comment, positioned where it belongs.</summary>
internal sealed record BindingIssue(
    string Parameter,
    string Source,
    BindingIssueCode Code,
    string Message,
    bool IsError);
