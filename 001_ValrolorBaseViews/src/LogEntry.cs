using System;
using CoreToolKit.Logging;

namespace Valrolor.BaseViews
{
    /// <summary>
    /// One row of LogsDataGrid: when, which logger type, the text and the level of a log entry.
    /// </summary>
    public sealed record LogEntry(DateTime Timestamp, string Type, string Message, LogLevel Level)
    {
        /// <summary>
        /// True when the other row shows the same entry, so the grid keeps it in place.
        /// </summary>
        public bool Matches(LogEntry other) => Equals(other);
    }
}
