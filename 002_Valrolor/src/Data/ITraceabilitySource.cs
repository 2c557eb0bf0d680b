using System.Collections.Generic;

namespace Valrolor.Data
{
    /// <summary>
    /// Traceability source
    /// </summary>
    public interface ITraceabilitySource
    {
        /// <summary>
        /// Name
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Description
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Current Value
        /// </summary>
        object? CurrentValue { get; }

        /// <summary>
        /// Gets the records
        /// </summary>
        IReadOnlyList<TraceabilitySnapshot> GetRecordsForReport();

        /// <summary>
        /// Clears the records.
        /// </summary>
        void ClearRecords();
    }
}
