using System.Windows;
using System.Windows.Automation.Peers;
using System.Diagnostics.CodeAnalysis;
using System.Resources;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Valrolor.Properties;


namespace Valrolor.Controls
{
    /// <summary>
    /// Provides localized strings used by <see cref="IndicatorButton"/>.
    /// </summary>
    /// <remarks>
    /// Keeping the strings in resource files makes future language updates
    /// possible without changing C# source code.
    /// </remarks>
    public static class IndicatorButtonStrings
    {
        /// <summary>
        /// Gets the localized message used when the visual state update fails.
        /// </summary>
        public static string LogVisualStateError => Resources.IndicatorButton_LogVisualStateError;

        /// <summary>
        /// Gets the localized message used when square size constraints fail.
        /// </summary>
        public static string InfoSquareConstraint => Resources.IndicatorButton_InfoSquareConstraint;
    }
}
