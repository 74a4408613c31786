/*
 * Three component library origins, with Project as value 0.
 */
namespace DrareTor.ProjectModel;

public enum ComponentLibraryOrigin
{
	Project = 0,
	System = 1,
	Imported = 2
}
