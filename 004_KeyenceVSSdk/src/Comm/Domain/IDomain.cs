namespace Keyence.VSSdk.Comm.Domain
{
    /// <summary>
    /// Marker of the vision, system and device domains.
    /// </summary>
    internal interface IDomain
    {
    }
}
