/*
 * Exposes four message strings from the ResNetFtp resource set, one property per resource name.
 */
using System.Resources;

namespace CoreToolKit.Resources;

public static class ResNetFtp
{
    /// <summary>
    /// GetString without a culture uses the current UI culture. A missing entry yields the key
    /// itself, for example "HostKeyRequired".
    /// </summary>
    public static string HostKeyRequired => Manager.GetString(nameof(HostKeyRequired)) ?? nameof(HostKeyRequired);
    public static string HostKeyInvalid => Manager.GetString(nameof(HostKeyInvalid)) ?? nameof(HostKeyInvalid);
    public static string HostKeyMismatch => Manager.GetString(nameof(HostKeyMismatch)) ?? nameof(HostKeyMismatch);
    public static string InvalidKeepAlive => Manager.GetString(nameof(InvalidKeepAlive)) ?? nameof(InvalidKeepAlive);

    private static readonly ResourceManager Manager = new ResourceManager(
        "CoreToolKit.Resources.ResNetFtp",
        typeof(ResNetFtp).Assembly
    );
}
