using System.Collections.Concurrent;

namespace Valrolor.Data
{
    /// <summary>
    /// Controls how traceability records are stored and confirmed.
    /// </summary>
    public enum TraceabilityMode
    {
        /// <summary>
        /// Only periodic operational records remain active.
        /// </summary>
        Timer,

        /// <summary>
        /// A measured production record remains until confirmed.
        /// </summary>
        Event,
    }
}
