/*
 * Wraps a mnemonic string as a value object compared and hashed by its text; null input is stored
 * as empty, so Value is never null.
 */
namespace Keyence.VSSdk;

using Keyence.VSSdk.Framework;

/// <summary>
/// Mnemonic wrapper value object. NOT an enum.
/// </summary>
public class VSMnemonic : ValueObjectBase<VSMnemonic>
{
    public string Value { get; }

    public VSMnemonic(string value)
    {
        Value = value ?? string.Empty;
    }

    public override string ToString() => Value;

    protected override bool EqualsCore(VSMnemonic other) => Value == other.Value;
    protected override int GetHashCodeCore() => Value.GetHashCode();
}
