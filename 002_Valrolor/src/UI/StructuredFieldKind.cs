namespace Valrolor.UI;

/// <summary>
/// Kind of a structured field.
/// </summary>
public enum StructuredFieldKind
{
    /// <summary>
    /// Text is zero, so an unset kind defaults to Text.
    /// </summary>
    Text = 0,
    Decimal = 1,
    Date = 2,
    Boolean = 3,
    Choice = 4,
    Group = 5,
    Collection = 6,
    Row = 7,
}
