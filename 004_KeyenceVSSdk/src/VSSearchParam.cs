namespace Keyence.VSSdk;

using System;
using Keyence.VSSdk.Framework;

/// <summary>
/// Parameters for device search operations.
/// </summary>
public class VSSearchParam : ValueObjectBase<VSSearchParam>
{
    /// <summary>
    /// Search timeout duration.
    /// </summary>
    public TimeSpan Timeout { get; }

    /// <summary>
    /// Constructs a search parameter with the specified timeout.
    /// </summary>
    /// <param name="timeout">Search timeout duration</param>
    public VSSearchParam(TimeSpan timeout)
    {
        // The timeout is stored as given, without validation.
        Timeout = timeout;
    }

    /// <summary>
    /// Default search parameter with standard timeout.
    /// </summary>
    public static VSSearchParam Default => new VSSearchParam(TimeSpan.FromSeconds(3));

    /// <summary>
    /// Equality is by timeout only, so two instances built with 3 seconds are equal.
    /// </summary>
    protected override bool EqualsCore(VSSearchParam other)
    {
        return Timeout == other.Timeout;
    }

    protected override int GetHashCodeCore()
    {
        return Timeout.GetHashCode();
    }
}
