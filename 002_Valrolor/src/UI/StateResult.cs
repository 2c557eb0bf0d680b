namespace Valrolor.UI;

/// <summary>
/// Result applied to a state.
/// </summary>
public enum StateResult
{
    /// <summary>
    /// SetFalse is zero, so a default StateResult is SetFalse, not SetTrue.
    /// </summary>
    SetTrue = 1,
    SetFalse = 0,
    SetInvr = 2,
}
