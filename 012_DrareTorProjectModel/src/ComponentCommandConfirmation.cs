/*
 * Three confirmation settings; Default is value 0, distinct from None.
 */
namespace DrareTor.ProjectModel;

public enum ComponentCommandConfirmation
{
	Default = 0,
	Required = 1,
	None = 2
}
