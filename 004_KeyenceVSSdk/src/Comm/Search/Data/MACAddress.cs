/*
 * Wraps the MAC text unchanged; instances compare by reference, not by value.
 */
namespace Keyence.VSSdk.Comm.Search.Data
{
    internal class MACAddress
    {
        public MACAddress(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}
