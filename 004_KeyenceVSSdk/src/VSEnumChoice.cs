namespace Keyence.VSSdk;

using Keyence.VSSdk.Framework;

/// <summary>
/// Enum choice value object for an enumeration.
/// Represents a single selectable choice from an enum definition.
/// </summary>
public sealed class VSEnumChoice
{
    /// <summary>
    /// Symbol name (e.g., "IN_A", "IN_B").
    /// </summary>
    public string Symbol { get; }

    /// <summary>
    /// Ordinal value (e.g., 0, 4).
    /// </summary>
    public int Ordinal { get; }

    /// <summary>
    /// Only code inside the library creates choices. Ordinals need not be consecutive (0, 4). The
    /// class has no equality override, so comparison is by reference.
    /// </summary>
    internal VSEnumChoice(string symbol, int ordinal)
    {
        Symbol = symbol;
        Ordinal = ordinal;
    }
}
