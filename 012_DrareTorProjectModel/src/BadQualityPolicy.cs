/*
 * Lists four bad-quality policies, numbered 0 to 3, with UseFallback as default.
 */
namespace DrareTor.ProjectModel;

public enum BadQualityPolicy
{
	UseFallback = 0,
	KeepLast = 1,
	Hide = 2,
	AlarmStyle = 3
}
