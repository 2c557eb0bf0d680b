namespace Valrolor.Controls;

/// <summary>
/// Shape of a light spot.
/// </summary>
public enum SpotShape
{
    /// <summary>
    /// Firefly is zero, so an unset shape defaults to Firefly.
    /// </summary>
    Firefly = 0,
    Solid = 1,
}
