using System;

namespace Valrolor.Data;

/// <summary>
/// Represents a timestamped snapshot of a traceable value.
/// </summary>
public sealed record TraceabilitySnapshot(DateTime Timestamp, object Value);
