/*
 * Plain data classes describe HMI automation: variables, and event handlers nesting groups, then
 * actions, then arguments, each level with its own Enabled flag. The cloner rebuilds that tree
 * with new group, action and argument objects and new lists, so adding, removing or editing items
 * in a copy leaves the source untouched. Strings are shared between copy and source, which is
 * harmless because they are immutable. Enums, flags and numbers are copied as values.
 */
using System.Collections.Generic;
using System.Linq;

namespace DrareTor.ProjectModel;

public sealed class HmiVariableDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public HmiVariableType DataType { get; set; }
    public string InitialValue { get; set; } = string.Empty;
    public bool Persistent { get; set; }
    public HmiVariableScope Scope { get; set; }
    public string? ScreenId { get; set; }
}

public sealed class HmiActionArgumentDefinition
{
    public string Name { get; set; } = string.Empty;
    public HmiActionArgumentType Type { get; set; }
    public string Value { get; set; } = string.Empty;
}

public sealed class HmiEventHandlerDefinition
{
    public HmiEventType EventType { get; set; }
    public bool Enabled { get; set; } = true;
    public IList<HmiActionGroupDefinition> Groups { get; set; } = new List<HmiActionGroupDefinition>();
}

public sealed class HmiActionGroupDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public IList<HmiActionDefinition> Actions { get; set; } = new List<HmiActionDefinition>();
}

public sealed class HmiActionDefinition
{
    public string Id { get; set; } = string.Empty;
    public HmiActionType ActionType { get; set; }
    public string Target { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// A new action starts at 500 ms unless set. The cloner copies whatever value the source holds,
    /// so a zero or negative duration survives cloning.
    /// </summary>
    public int DurationMs { get; set; } = 500;
    public string Condition { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public IList<HmiActionArgumentDefinition> Arguments { get; set; } = new List<HmiActionArgumentDefinition>();
}

public static class HmiAutomationCloner
{
    /// <summary>
    /// The groups are rebuilt inline and their actions through CloneAction. A null Groups, Actions
    /// or Arguments list makes Select throw ArgumentNullException partway through the copy.
    /// </summary>
    public static HmiEventHandlerDefinition Clone(HmiEventHandlerDefinition source) => new()
    {
        EventType = source.EventType,
        Enabled = source.Enabled,
        Groups = source.Groups.Select(group => new HmiActionGroupDefinition
        {
            Id = group.Id,
            Name = group.Name,
            Enabled = group.Enabled,
            Actions = group.Actions.Select(CloneAction).ToList()
        }).ToList()
    };

    /// <summary>
    /// Copies one action, including a fresh argument list, so the copy can be edited without
    /// changing the source. Clone calls it for every action in every group.
    /// </summary>
    public static HmiActionDefinition CloneAction(HmiActionDefinition action) => new()
    {
        Id = action.Id,
        ActionType = action.ActionType,
        Target = action.Target,
        Value = action.Value,
        Source = action.Source,
        DurationMs = action.DurationMs,
        Condition = action.Condition,
        Enabled = action.Enabled,
        Arguments = action.Arguments.Select(argument => new HmiActionArgumentDefinition { Name = argument.Name, Type = argument.Type, Value = argument.Value }).ToList()
    };
}
