/*
 * Three command kinds, numbered 0 to 2, with Action as default.
 */
namespace DrareTor.ProjectModel;

public enum ComponentCommandKind
{
	Action = 0,
	Toggle = 1,
	Momentary = 2
}
