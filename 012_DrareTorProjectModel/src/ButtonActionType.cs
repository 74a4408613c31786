/*
 * Lists four button actions; None is value 3, so zero means WriteTag.
 */
namespace DrareTor.ProjectModel;

public enum ButtonActionType
{
	WriteTag = 0,
	NavigateScreen = 1,
	OpenFaceplate = 2,
	None = 3
}
