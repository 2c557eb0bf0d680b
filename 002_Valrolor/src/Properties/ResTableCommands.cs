/*
 * Returns localized strings for cell and row clipboard actions, row moves and related prompts from
 * Valrolor.Resources.ResTableCommands. Every property reads through one static ResourceManager,
 * using CultureInfo.CurrentUICulture at call time. When no culture in the fallback chain has the
 * key, the property returns the key text itself.
 */
using System.Resources;

namespace Valrolor.Properties;

public static class ResTableCommands
{
    /// <summary>
    /// CopyCells here and CopyCell further down are separate keys with separate fallbacks. A
    /// missing CopyCell returns "CopyCell", not the CopyCells text.
    /// </summary>
    public static string CopyCells => Manager.GetString("CopyCells", System.Globalization.CultureInfo.CurrentUICulture) ?? "CopyCells";
    public static string CutCell => Manager.GetString("CutCell", System.Globalization.CultureInfo.CurrentUICulture) ?? "CutCell";
    public static string PasteCell => Manager.GetString("PasteCell", System.Globalization.CultureInfo.CurrentUICulture) ?? "PasteCell";
    public static string CopyRows => Manager.GetString("CopyRows", System.Globalization.CultureInfo.CurrentUICulture) ?? "CopyRows";
    public static string CutRows => Manager.GetString("CutRows", System.Globalization.CultureInfo.CurrentUICulture) ?? "CutRows";
    public static string PasteRows => Manager.GetString("PasteRows", System.Globalization.CultureInfo.CurrentUICulture) ?? "PasteRows";
    public static string Move => Manager.GetString("Move", System.Globalization.CultureInfo.CurrentUICulture) ?? "Move";
    public static string Up => Manager.GetString("Up", System.Globalization.CultureInfo.CurrentUICulture) ?? "Up";
    public static string Down => Manager.GetString("Down", System.Globalization.CultureInfo.CurrentUICulture) ?? "Down";
    public static string Position => Manager.GetString("Position", System.Globalization.CultureInfo.CurrentUICulture) ?? "Position";
    /// <summary>
    /// Cancel is also a key in ResMessagesBox and ResCurveView. Each class reads its own resource
    /// set, so the three can hold different text.
    /// </summary>
    public static string Cancel => Manager.GetString("Cancel", System.Globalization.CultureInfo.CurrentUICulture) ?? "Cancel";
    public static string InvalidPosition => Manager.GetString("InvalidPosition", System.Globalization.CultureInfo.CurrentUICulture) ?? "InvalidPosition";
    /// <summary>
    /// The ?? handles only a missing key. A missing resource set makes GetString throw
    /// MissingManifestResourceException instead.
    /// </summary>
    public static string ClipboardUnavailable => Manager.GetString("ClipboardUnavailable", System.Globalization.CultureInfo.CurrentUICulture) ?? "ClipboardUnavailable";
    public static string PasteRejected => Manager.GetString("PasteRejected", System.Globalization.CultureInfo.CurrentUICulture) ?? "PasteRejected";
    public static string Rows => Manager.GetString("Rows", System.Globalization.CultureInfo.CurrentUICulture) ?? "Rows";
    public static string Organize => Manager.GetString("Organize", System.Globalization.CultureInfo.CurrentUICulture) ?? "Organize";
    public static string Calendar => Manager.GetString("Calendar", System.Globalization.CultureInfo.CurrentUICulture) ?? "Calendar";
    public static string CopyCell => Manager.GetString("CopyCell", System.Globalization.CultureInfo.CurrentUICulture) ?? "CopyCell";
    public static string DeleteRows => Manager.GetString("DeleteRows", System.Globalization.CultureInfo.CurrentUICulture) ?? "DeleteRows";

    /// <summary>
    /// Initialized when the class first initializes, before any property can run, so no property
    /// sees it as null.
    /// </summary>
    static readonly ResourceManager Manager = new("Valrolor.Resources.ResTableCommands", typeof(ResTableCommands).Assembly);
}
