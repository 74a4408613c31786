/*
 * Default is zero, so an unset field of this type holds it.
 */
namespace DrareTor.Studio.Services.Ai;

public enum AiActivitySection { Default, Active, Pending, History }
