namespace Valrolor.Controls;

/// <summary>
/// Predefined light colors.
/// </summary>
public enum LightPreset
{
    /// <summary>
    /// None is zero, so an unset preset has no predefined color.
    /// </summary>
    None = 0,
    Blue = 1,
    Green = 2,
    Orange = 3,
    Red = 4,
    White = 5,
    Yellow = 6,
}
