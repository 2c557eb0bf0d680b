/*
 * Looks up display strings by key in the embedded resource set Valrolor.Resources.ResCurveView.
 * The keys cover archive loading, axis navigation, layout modes, divisions and statistics. Each
 * static property passes its own key to one shared ResourceManager, created on first access,
 * together with the Culture override held in a static field. A null override defers to the
 * thread's current UI culture at the moment of each read, so a culture switch takes effect on the
 * next property access without rebuilding anything.
 */
namespace Valrolor.Properties {
    /// <summary>
    /// Strongly typed access to "Valrolor.Resources.ResCurveView". The manifest name is not this
    /// class's namespace, so moving or renaming the .resx changes the name that must be passed
    /// here.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class ResCurveView {

        /// <summary>
        /// Cached manager, null until the ResourceManager getter first runs. Every property shares
        /// it, and so does any outside caller of ResourceManager.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Culture override for all lookups here. It stays null unless a caller sets Culture, and
        /// null makes GetString use CultureInfo.CurrentUICulture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;

        /// <summary>
        /// The internal constructor keeps other assemblies from creating instances. Because every
        /// member is static, an instance would carry no state anyway.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ResCurveView() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                // The first access builds the manager and later accesses reuse it. Two threads
                // arriving together may each build one, and the later assignment wins; both read
                // the same embedded resources.
                if ((resourceMan == null)) {
                    // The base name must match a manifest resource embedded in this assembly. If
                    // none matches, construction still succeeds, but the first GetString call
                    // throws MissingManifestResourceException instead of returning null.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Valrolor.Resources.ResCurveView", typeof(ResCurveView).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            // The field is static, so setting it changes every later lookup from this class for
            // all callers on all threads, not only for the caller that set it.
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        /// Every property follows one pattern: the key is a string literal equal to the property
        /// name. Renaming the property alone does not change the key, and changing the literal
        /// without a matching .resx entry makes the getter return null.
        /// </summary>
        public static string ArchiveFilter {
            get {
                // The text is looked up on each read and never cached. If Culture changes between
                // two reads, the two strings can come back in different languages.
                return ResourceManager.GetString("ArchiveFilter", resourceCulture);
            }
        }

        public static string ArchiveLimit {
            get {
                return ResourceManager.GetString("ArchiveLimit", resourceCulture);
            }
        }

        public static string ArchiveRequirements {
            get {
                return ResourceManager.GetString("ArchiveRequirements", resourceCulture);
            }
        }

        public static string BothAxes {
            get {
                return ResourceManager.GetString("BothAxes", resourceCulture);
            }
        }

        /// <summary>
        /// Cancel and Cancelled are separate keys that resolve independently, so one may be
        /// translated while the other falls back to neutral text.
        /// </summary>
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }

        public static string Cancelled {
            get {
                return ResourceManager.GetString("Cancelled", resourceCulture);
            }
        }

        /// <summary>
        /// A key missing from every culture in the fallback chain yields null here, not the key
        /// name, so code that formats or shows this string must allow for null.
        /// </summary>
        public static string DisplayFailed {
            get {
                return ResourceManager.GetString("DisplayFailed", resourceCulture);
            }
        }

        public static string DivisionCountHelp {
            get {
                return ResourceManager.GetString("DivisionCountHelp", resourceCulture);
            }
        }

        public static string Duration {
            get {
                return ResourceManager.GetString("Duration", resourceCulture);
            }
        }

        public static string End {
            get {
                return ResourceManager.GetString("End", resourceCulture);
            }
        }

        public static string History {
            get {
                return ResourceManager.GetString("History", resourceCulture);
            }
        }

        public static string InvalidArchive {
            get {
                return ResourceManager.GetString("InvalidArchive", resourceCulture);
            }
        }

        /// <summary>
        /// GetString searches the requested culture, then its parent cultures, then the neutral
        /// resources. A key absent from one translation therefore still returns the neutral text.
        /// </summary>
        public static string InvalidPeriodOrSource {
            get {
                return ResourceManager.GetString("InvalidPeriodOrSource", resourceCulture);
            }
        }

        public static string InvalidScale {
            get {
                return ResourceManager.GetString("InvalidScale", resourceCulture);
            }
        }

        public static string Layout {
            get {
                return ResourceManager.GetString("Layout", resourceCulture);
            }
        }

        public static string Live {
            get {
                return ResourceManager.GetString("Live", resourceCulture);
            }
        }

        public static string LoadArchives {
            get {
                return ResourceManager.GetString("LoadArchives", resourceCulture);
            }
        }

        public static string LoadFailed {
            get {
                return ResourceManager.GetString("LoadFailed", resourceCulture);
            }
        }

        /// <summary>
        /// GetString throws InvalidOperationException if the entry under this key holds a
        /// non-string object, so each key must be stored as a string resource.
        /// </summary>
        public static string Loading {
            get {
                return ResourceManager.GetString("Loading", resourceCulture);
            }
        }

        public static string LostSamples {
            get {
                return ResourceManager.GetString("LostSamples", resourceCulture);
            }
        }

        public static string MoreSpace {
            get {
                return ResourceManager.GetString("MoreSpace", resourceCulture);
            }
        }

        public static string NavigationAxes {
            get {
                return ResourceManager.GetString("NavigationAxes", resourceCulture);
            }
        }

        public static string NavigationHelp {
            get {
                return ResourceManager.GetString("NavigationHelp", resourceCulture);
            }
        }

        public static string NavigationNotReady {
            get {
                return ResourceManager.GetString("NavigationNotReady", resourceCulture);
            }
        }

        public static string Next {
            get {
                return ResourceManager.GetString("Next", resourceCulture);
            }
        }

        public static string NoData {
            get {
                return ResourceManager.GetString("NoData", resourceCulture);
            }
        }

        public static string NoTraceabilitySource {
            get {
                return ResourceManager.GetString("NoTraceabilitySource", resourceCulture);
            }
        }

        public static string OpenArchives {
            get {
                return ResourceManager.GetString("OpenArchives", resourceCulture);
            }
        }

        public static string Overlay {
            get {
                return ResourceManager.GetString("Overlay", resourceCulture);
            }
        }

        public static string Previous {
            get {
                return ResourceManager.GetString("Previous", resourceCulture);
            }
        }

        /// <summary>
        /// RestoreX and RestoreY are separate entries; nothing here derives one from the other.
        /// </summary>
        public static string RestoreX {
            get {
                return ResourceManager.GetString("RestoreX", resourceCulture);
            }
        }

        public static string RestoreY {
            get {
                return ResourceManager.GetString("RestoreY", resourceCulture);
            }
        }

        public static string Retention {
            get {
                return ResourceManager.GetString("Retention", resourceCulture);
            }
        }

        public static string Series {
            get {
                return ResourceManager.GetString("Series", resourceCulture);
            }
        }

        public static string SharedSeries {
            get {
                return ResourceManager.GetString("SharedSeries", resourceCulture);
            }
        }

        public static string Stacked {
            get {
                return ResourceManager.GetString("Stacked", resourceCulture);
            }
        }

        public static string Start {
            get {
                return ResourceManager.GetString("Start", resourceCulture);
            }
        }

        /// <summary>
        /// The Statistic and Statistics keys are independent entries. Each must exist in a
        /// translated .resx for that language to apply; otherwise the lookup falls back through
        /// parent cultures.
        /// </summary>
        public static string StatisticAverage {
            get {
                return ResourceManager.GetString("StatisticAverage", resourceCulture);
            }
        }

        public static string StatisticCount {
            get {
                return ResourceManager.GetString("StatisticCount", resourceCulture);
            }
        }

        public static string StatisticLast {
            get {
                return ResourceManager.GetString("StatisticLast", resourceCulture);
            }
        }

        public static string StatisticMaximum {
            get {
                return ResourceManager.GetString("StatisticMaximum", resourceCulture);
            }
        }

        public static string StatisticMinimum {
            get {
                return ResourceManager.GetString("StatisticMinimum", resourceCulture);
            }
        }

        public static string StatisticsRetainedSamples {
            get {
                return ResourceManager.GetString("StatisticsRetainedSamples", resourceCulture);
            }
        }

        public static string StatisticsScope {
            get {
                return ResourceManager.GetString("StatisticsScope", resourceCulture);
            }
        }

        public static string StatisticsVisiblePeriod {
            get {
                return ResourceManager.GetString("StatisticsVisiblePeriod", resourceCulture);
            }
        }

        /// <summary>
        /// TimeDivisions and ValueDivisions are read separately, so a Culture change between the
        /// two reads can label the two axes in different languages.
        /// </summary>
        public static string TimeDivisions {
            get {
                return ResourceManager.GetString("TimeDivisions", resourceCulture);
            }
        }

        /// <summary>
        /// Properties are listed in ordinal order of their keys, and this is the last one.
        /// </summary>
        public static string ValueDivisions {
            get {
                return ResourceManager.GetString("ValueDivisions", resourceCulture);
            }
        }
    }
}
