using System.Collections.Generic;

namespace DrareTor.Runtime.Core
{
    /// <summary>
    /// Versioned runtime value snapshot.
    /// </summary>
    public sealed record RuntimeValueSnapshot(
        long Sequence,
        IReadOnlyList<RuntimeValue> Values);
}
