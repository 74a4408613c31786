/*
 * Lists four choice component kinds; ChoiceNode reports the chosen name as Kind.
 */
namespace DrareTor.ProjectModel;

public enum ChoiceKind
{
	ToggleButton = 0,
	RadioButton = 1,
	CheckBox = 2,
	ComboBox = 3
}
