/*
 * Names four bit mask match modes, numbered 0 to 3, AnySet first.
 */
namespace DrareTor.ProjectModel;

public enum BitMaskMatchMode
{
	AnySet = 0,
	AllSet = 1,
	NoneSet = 2,
	Exact = 3
}
