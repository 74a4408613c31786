/*
 * Lists the possible results of an alarm acknowledgement request.
 */
namespace DrareTor.Runtime.Core;

public enum AlarmAcknowledgeOutcome
{
    NotRecorded,
    NotFound,
    AlreadyAcknowledged,
    Acknowledged,
}
