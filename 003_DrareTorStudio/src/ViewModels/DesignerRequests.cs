/*
 * Immutable records that carry designer requests: inserting a node at an optional position, edit
 * actions with offsets, dropping a tag onto the canvas or a node, and event indicator settings.
 */
using DrareTor.Studio.Services;
using System;
using UiPoint = System.Windows.Point;
using UiSize = System.Windows.Size;


namespace DrareTor.Studio.ViewModels;

/// <summary>
/// X and Y are nullable, so a request can omit the position entirely.
/// </summary>
public sealed record NodeInsertionRequest(string Kind, double? X = null, double? Y = null, string? NavigationMenuId = null);

public sealed record DesignerEditRequest(string Action, double DeltaX = 0, double DeltaY = 0);

/// <summary>
/// ReportError is an optional callback that takes a message string.
/// </summary>
public sealed record NodeTagDropRequest(string TagId, double X, double Y, string? TargetNodeId = null, Action<string>? ReportError = null);

/// <summary>
/// Value equality compares every field.
/// </summary>
public sealed record EventIndicatorSettings(
    DrareTor.ProjectModel.EventIndicatorSource Source,
    string Filter,
    string JournalId,
    string ObjectFilter,
    int RefreshIntervalMs,
    string Conditions,
    bool ShowCount,
    bool BlinkOnNew,
    string NormalColor,
    string WarningColor,
    string AlarmColor,
    DrareTor.ProjectModel.ButtonActionType ClickAction,
    string ActionTarget);
