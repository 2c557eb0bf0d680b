/*
 * Distinguishes free-text settings from on/off switches.
 */
using System;

namespace VisionApiDotNet.DebugTab
{
    public enum ConfigType
    {
        String,
        OnOff
    }
}
