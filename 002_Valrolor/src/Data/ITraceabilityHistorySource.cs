using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valrolor.Data
{
    /// <summary>
    /// A traceability source that can bound to / sliced to a cerain time span (if possible)
    /// </summary>
    public interface ITraceabilityHistorySource
    {
        /// <summary>
        /// Record available, used for online events only, not for slices
        /// </summary>
        event EventHandler<TraceabilitySnapshot>? RecordAvailable;

        /// <summary>
        /// History changed event for online events only, not for slices
        /// </summary>
        event EventHandler? HistoryChanged;

        /// <summary>
        /// Reads a slice from the history
        /// </summary>
        /// <param name="start">Start.</param>
        /// <param name="end">End</param>
        /// <param name="maxRecords">Amount of points that are expectet</param>
        /// <param name="files">File that were used</param>
        /// <param name="cancellationToken">Callation Token</param>
        /// <returns>Slice</returns>
        Task<IReadOnlyList<TraceabilitySnapshot>> ReadHistoryAsync(
            DateTime start,
            DateTime end,
            int maxRecords,
            IEnumerable<string>? files = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Get the history
        /// </summary>
        /// <returns>History</returns>
        IReadOnlyList<TraceabilitySnapshot> GetHistorySnapshot();
    }
}
