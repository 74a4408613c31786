/*
 * Four color value formats; Hex is value 0, the default.
 */
namespace DrareTor.ProjectModel;

public enum ColorValueFormat
{
	Hex = 0,
	Rgb = 1,
	Argb = 2,
	Integer = 3
}
