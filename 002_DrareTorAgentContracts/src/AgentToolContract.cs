using System.Linq;
using System.Text.Json;

namespace DrareTor.Agent.Contracts;

public static class AgentToolContract
{
    /// <summary>
    /// Policy text shared by every engine that authors or validates tool input: engineering
    /// metadata comes only from the engineer or authoritative documentation, never from inference.
    /// </summary>
    public const string EngineeringMetadataPolicy =
        "Do not infer engineering scaling, units, sensor range, alarm limits or physical meaning from observed register values, " +
        "from a tag name or from a plausible-looking span. Set scale, offset, unit or alarm limits only when the engineer or " +
        "authoritative device documentation provides them; otherwise leave them at their defaults (scale 1, offset 0, no unit, " +
        "no alarm limits). Signed/unsigned interpretation, byte and word order, boolean inversion and bit mapping are " +
        "engineering decisions too: use only what was given, never a guess.";

}
