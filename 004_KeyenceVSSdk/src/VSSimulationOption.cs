namespace Keyence.VSSdk;

using Keyence.VSSdk.Framework;

/// <summary>
/// Options for running simulation (retest) operations.
/// </summary>
public class VSSimulationOption : ValueObjectBase<VSSimulationOption>
{
    /// <summary>
    /// Defaults to false. GetSimulationImageList also treats a null option as false.
    /// </summary>
    public VSSimulationOption(bool isSimulateLumiTrax = false)
    {
        IsSimulateLumiTrax = isSimulateLumiTrax;
    }

    /// <summary>
    /// Whether to simulate LumiTrax functionality.
    /// </summary>
    public bool IsSimulateLumiTrax { get; }

    /// <summary>
    /// Equality and hash depend only on the flag.
    /// </summary>
    protected override bool EqualsCore(VSSimulationOption other)
    {
        return IsSimulateLumiTrax == other.IsSimulateLumiTrax;
    }

    protected override int GetHashCodeCore()
    {
        return IsSimulateLumiTrax.GetHashCode();
    }
}
