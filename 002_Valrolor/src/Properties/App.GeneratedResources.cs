/*
 * Reads localized strings for an indicator button from the embedded resource set
 * Valrolor.Properties.Resources. The ResourceManager is built on first use. The static Culture
 * value chosen by callers is passed into every lookup, and null there means the calling thread's
 * current UI culture.
 */
namespace Valrolor.Properties {
    /// <summary>
    /// Strongly typed access to the "Valrolor.Properties.Resources" resource set. Each property
    /// looks up its key on every read; nothing is cached except the manager.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Lazy creation without a lock: two threads arriving together may each build a
                // manager, and the later assignment is kept. Both managers read the same embedded
                // data.
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Valrolor.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            // Culture is static and shared, so setting it changes the language of every later read
            // from this class, in every caller, until it is set again.
            set {
                resourceCulture = value;
            }
        }
        /// <summary>
        /// Returns null when the key is absent from the chosen culture, its parent cultures and the
        /// neutral resources, because this property adds no fallback of its own.
        /// </summary>
        internal static string IndicatorButton_InfoSquareConstraint {
            get {
                return ResourceManager.GetString("IndicatorButton_InfoSquareConstraint", resourceCulture);
            }
        }
        internal static string IndicatorButton_LogVisualStateError {
            get {
                return ResourceManager.GetString("IndicatorButton_LogVisualStateError", resourceCulture);
            }
        }
    }
}
