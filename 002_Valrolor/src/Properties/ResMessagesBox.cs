/*
 * Returns localized button captions from Valrolor.Resources.ResMessagesBox, looked up with the
 * current UI culture on every read. When a key is missing, each property falls back to the key
 * text, such as "DoNotSave".
 */
using System.Globalization;
using System.Resources;

namespace Valrolor.Properties;

public static class ResMessagesBox
{
    public static string Cancel => Manager.GetString("Cancel", CultureInfo.CurrentUICulture) ?? "Cancel";
    public static string Retry => Manager.GetString("Retry", CultureInfo.CurrentUICulture) ?? "Retry";
    public static string Ignore => Manager.GetString("Ignore", CultureInfo.CurrentUICulture) ?? "Ignore";
    public static string OK => Manager.GetString("OK", CultureInfo.CurrentUICulture) ?? "OK";
    public static string Yes => Manager.GetString("Yes", CultureInfo.CurrentUICulture) ?? "Yes";
    public static string No => Manager.GetString("No", CultureInfo.CurrentUICulture) ?? "No";
    public static string Save => Manager.GetString("Save", CultureInfo.CurrentUICulture) ?? "Save";
    public static string DoNotSave => Manager.GetString("DoNotSave", CultureInfo.CurrentUICulture) ?? "DoNotSave";

    /// <summary>
    /// One manager shared by all eight properties, created once when the class initializes.
    /// </summary>
    static readonly ResourceManager Manager = new("Valrolor.Resources.ResMessagesBox", typeof(ResMessagesBox).Assembly);
}
