/*
 * Looks up localized strings in the Valrolor.Resources.ResRichTextBox resource set, covering
 * editor commands, groups, color names and paste or format messages. One ResourceManager is
 * created on the first access to ResourceManager and is then shared by every property. Each
 * property passes its own key together with the static Culture override. A null Culture defers to
 * the calling thread's current UI culture at each read, and nothing is cached between reads.
 */
namespace Valrolor.Properties {
    /// <summary>
    /// Strongly typed access to "Valrolor.Resources.ResRichTextBox". Unlike ResDataEntry, a missing
    /// key here returns null rather than the key name, so callers must handle null.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class ResRichTextBox {
        
        /// <summary>
        /// Null until the ResourceManager getter first runs; after that it is never reset.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Shared override for every lookup in this class. Its initial value is null, which makes
        /// GetString use CultureInfo.CurrentUICulture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        /// <summary>
        /// Only this assembly can construct an instance, and an instance holds nothing because
        /// every member is static.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ResRichTextBox() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Lazy creation without synchronization: if two threads both see null, each builds
                // a manager and the second assignment replaces the first. Either manager reads the
                // same embedded data.
                if (object.ReferenceEquals(resourceMan, null)) {
                    // If no resources with this base name are embedded, construction still
                    // succeeds, but the first GetString call throws
                    // MissingManifestResourceException.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Valrolor.Resources.ResRichTextBox", typeof(ResRichTextBox).Assembly);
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
            // Setting this affects all later reads from this class on every thread, including
            // reads made for unrelated controls.
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        /// Each property's key is a string literal equal to its name, so renaming the property does
        /// not rename the key.
        /// </summary>
        public static string AlignCenter {
            get {
                return ResourceManager.GetString("AlignCenter", resourceCulture);
            }
        }
        
        public static string AlignJustify {
            get {
                return ResourceManager.GetString("AlignJustify", resourceCulture);
            }
        }
        
        public static string AlignLeft {
            get {
                return ResourceManager.GetString("AlignLeft", resourceCulture);
            }
        }
        
        public static string AlignRight {
            get {
                return ResourceManager.GetString("AlignRight", resourceCulture);
            }
        }
        
        /// <summary>
        /// Bold, Italic and Underline are also keys in ResDataEntry, but the two classes read
        /// different resource sets, so translating one does not change the other.
        /// </summary>
        public static string Bold {
            get {
                return ResourceManager.GetString("Bold", resourceCulture);
            }
        }
        
        public static string BulletList {
            get {
                return ResourceManager.GetString("BulletList", resourceCulture);
            }
        }
        
        public static string ClearFormat {
            get {
                return ResourceManager.GetString("ClearFormat", resourceCulture);
            }
        }
        
        /// <summary>
        /// The Color keys are read one at a time. Switching Culture partway through building a
        /// color list produces a list in mixed languages.
        /// </summary>
        public static string ColorAutomatic {
            get {
                return ResourceManager.GetString("ColorAutomatic", resourceCulture);
            }
        }
        
        public static string ColorBlack {
            get {
                return ResourceManager.GetString("ColorBlack", resourceCulture);
            }
        }
        
        public static string ColorBlue {
            get {
                return ResourceManager.GetString("ColorBlue", resourceCulture);
            }
        }
        
        public static string ColorCyan {
            get {
                return ResourceManager.GetString("ColorCyan", resourceCulture);
            }
        }
        
        public static string ColorGray {
            get {
                return ResourceManager.GetString("ColorGray", resourceCulture);
            }
        }
        
        public static string ColorGreen {
            get {
                return ResourceManager.GetString("ColorGreen", resourceCulture);
            }
        }
        
        public static string ColorOrange {
            get {
                return ResourceManager.GetString("ColorOrange", resourceCulture);
            }
        }
        
        public static string ColorPink {
            get {
                return ResourceManager.GetString("ColorPink", resourceCulture);
            }
        }
        
        public static string ColorPurple {
            get {
                return ResourceManager.GetString("ColorPurple", resourceCulture);
            }
        }
        
        public static string ColorRed {
            get {
                return ResourceManager.GetString("ColorRed", resourceCulture);
            }
        }
        
        public static string ColorYellow {
            get {
                return ResourceManager.GetString("ColorYellow", resourceCulture);
            }
        }
        
        public static string Copy {
            get {
                return ResourceManager.GetString("Copy", resourceCulture);
            }
        }
        
        public static string Cut {
            get {
                return ResourceManager.GetString("Cut", resourceCulture);
            }
        }
        
        public static string EditorName {
            get {
                return ResourceManager.GetString("EditorName", resourceCulture);
            }
        }
        
        public static string FontFamily {
            get {
                return ResourceManager.GetString("FontFamily", resourceCulture);
            }
        }
        
        public static string FontGrow {
            get {
                return ResourceManager.GetString("FontGrow", resourceCulture);
            }
        }
        
        public static string FontShrink {
            get {
                return ResourceManager.GetString("FontShrink", resourceCulture);
            }
        }
        
        public static string FontSize {
            get {
                return ResourceManager.GetString("FontSize", resourceCulture);
            }
        }
        
        /// <summary>
        /// GroupClipboard, GroupFont and GroupParagraph are independent entries with no shared
        /// lookup.
        /// </summary>
        public static string GroupClipboard {
            get {
                return ResourceManager.GetString("GroupClipboard", resourceCulture);
            }
        }
        
        public static string GroupFont {
            get {
                return ResourceManager.GetString("GroupFont", resourceCulture);
            }
        }
        
        public static string GroupParagraph {
            get {
                return ResourceManager.GetString("GroupParagraph", resourceCulture);
            }
        }
        
        public static string Highlight {
            get {
                return ResourceManager.GetString("Highlight", resourceCulture);
            }
        }
        
        public static string HighlightNone {
            get {
                return ResourceManager.GetString("HighlightNone", resourceCulture);
            }
        }
        
        public static string IndentDecrease {
            get {
                return ResourceManager.GetString("IndentDecrease", resourceCulture);
            }
        }
        
        public static string IndentIncrease {
            get {
                return ResourceManager.GetString("IndentIncrease", resourceCulture);
            }
        }
        
        /// <summary>
        /// If the entry under this key holds a non-string object, GetString throws
        /// InvalidOperationException instead of returning text.
        /// </summary>
        public static string InvalidRtf {
            get {
                return ResourceManager.GetString("InvalidRtf", resourceCulture);
            }
        }
        
        public static string Italic {
            get {
                return ResourceManager.GetString("Italic", resourceCulture);
            }
        }
        
        public static string NumberList {
            get {
                return ResourceManager.GetString("NumberList", resourceCulture);
            }
        }
        
        public static string Paste {
            get {
                return ResourceManager.GetString("Paste", resourceCulture);
            }
        }
        
        /// <summary>
        /// A lookup falls back from the requested culture through its parents to the neutral
        /// resources. A key absent from one translation therefore returns the neutral text rather
        /// than null.
        /// </summary>
        public static string PasteFallback {
            get {
                return ResourceManager.GetString("PasteFallback", resourceCulture);
            }
        }
        
        public static string PasteText {
            get {
                return ResourceManager.GetString("PasteText", resourceCulture);
            }
        }
        
        public static string PasteTooLong {
            get {
                return ResourceManager.GetString("PasteTooLong", resourceCulture);
            }
        }
        
        public static string Redo {
            get {
                return ResourceManager.GetString("Redo", resourceCulture);
            }
        }
        
        /// <summary>
        /// RibbonName and EditorName are separate keys, so either can be translated without the
        /// other.
        /// </summary>
        public static string RibbonName {
            get {
                return ResourceManager.GetString("RibbonName", resourceCulture);
            }
        }
        
        public static string Strikethrough {
            get {
                return ResourceManager.GetString("Strikethrough", resourceCulture);
            }
        }
        
        public static string Subscript {
            get {
                return ResourceManager.GetString("Subscript", resourceCulture);
            }
        }
        
        public static string Superscript {
            get {
                return ResourceManager.GetString("Superscript", resourceCulture);
            }
        }
        
        public static string TextColor {
            get {
                return ResourceManager.GetString("TextColor", resourceCulture);
            }
        }
        
        public static string Underline {
            get {
                return ResourceManager.GetString("Underline", resourceCulture);
            }
        }
        
        /// <summary>
        /// Properties appear in ordinal key order, and this is the last one.
        /// </summary>
        public static string Undo {
            get {
                return ResourceManager.GetString("Undo", resourceCulture);
            }
        }
    }
}
