/*
 * Holds one named parameter's type, direction, required and bindable flags, and default, override
 * and binding strings; records compare by value.
 */
using DrareTor.ProjectModel;

namespace DrareTor.Studio.ViewModels;

internal sealed record LibraryParameterContract(
    string Name,
    ComponentParameterType Type,
    ComponentParameterDirection Direction,
    bool Required,
    string DefaultValue,
    string Override,
    string Binding,
    bool Bindable);
