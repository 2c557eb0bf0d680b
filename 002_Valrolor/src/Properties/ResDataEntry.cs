/*
 * Returns display strings from the embedded resource set Valrolor.Resources.ResDataEntry. Each
 * property calls one static ResourceManager with CultureInfo.CurrentUICulture read at call time.
 * There is no Culture override to set, and a culture change on the calling thread shows up on the
 * next read. When a key is missing from every culture in the fallback chain, the property returns
 * the key text itself, so a missing entry never yields null.
 */
using System.Resources;

namespace Valrolor.Properties;

public static class ResDataEntry
{
    /// <summary>
    /// Example: if the resources lack CountryCallingCode, GetString returns null and the ?? yields
    /// the literal "CountryCallingCode". The fallback literal always equals the key, so a rename
    /// must update both.
    /// </summary>
    public static string CountryCallingCode => Manager.GetString("CountryCallingCode", System.Globalization.CultureInfo.CurrentUICulture) ?? "CountryCallingCode";
    public static string Phone => Manager.GetString("Phone", System.Globalization.CultureInfo.CurrentUICulture) ?? "Phone";
    public static string ChooseCountry => Manager.GetString("ChooseCountry", System.Globalization.CultureInfo.CurrentUICulture) ?? "ChooseCountry";
    public static string InvalidPhone => Manager.GetString("InvalidPhone", System.Globalization.CultureInfo.CurrentUICulture) ?? "InvalidPhone";
    public static string Street => Manager.GetString("Street", System.Globalization.CultureInfo.CurrentUICulture) ?? "Street";
    public static string AddressComplement => Manager.GetString("AddressComplement", System.Globalization.CultureInfo.CurrentUICulture) ?? "AddressComplement";
    public static string PostalCode => Manager.GetString("PostalCode", System.Globalization.CultureInfo.CurrentUICulture) ?? "PostalCode";
    public static string City => Manager.GetString("City", System.Globalization.CultureInfo.CurrentUICulture) ?? "City";
    public static string Region => Manager.GetString("Region", System.Globalization.CultureInfo.CurrentUICulture) ?? "Region";
    public static string Country => Manager.GetString("Country", System.Globalization.CultureInfo.CurrentUICulture) ?? "Country";
    /// <summary>
    /// The ?? fallback covers only a missing key. If the resource set itself cannot be found,
    /// GetString throws MissingManifestResourceException before ?? is reached.
    /// </summary>
    public static string Body => Manager.GetString("Body", System.Globalization.CultureInfo.CurrentUICulture) ?? "Body";
    public static string Heading1 => Manager.GetString("Heading1", System.Globalization.CultureInfo.CurrentUICulture) ?? "Heading1";
    public static string Heading2 => Manager.GetString("Heading2", System.Globalization.CultureInfo.CurrentUICulture) ?? "Heading2";
    public static string ParagraphStyle => Manager.GetString("ParagraphStyle", System.Globalization.CultureInfo.CurrentUICulture) ?? "ParagraphStyle";
    public static string Bold => Manager.GetString("Bold", System.Globalization.CultureInfo.CurrentUICulture) ?? "Bold";
    public static string Italic => Manager.GetString("Italic", System.Globalization.CultureInfo.CurrentUICulture) ?? "Italic";
    public static string Underline => Manager.GetString("Underline", System.Globalization.CultureInfo.CurrentUICulture) ?? "Underline";
    public static string ThemeColor => Manager.GetString("ThemeColor", System.Globalization.CultureInfo.CurrentUICulture) ?? "ThemeColor";
    /// <summary>
    /// Blue, Red, Green and Color are looked up one by one, so a culture change between reads can
    /// mix languages in a list built from them.
    /// </summary>
    public static string Blue => Manager.GetString("Blue", System.Globalization.CultureInfo.CurrentUICulture) ?? "Blue";
    public static string Red => Manager.GetString("Red", System.Globalization.CultureInfo.CurrentUICulture) ?? "Red";
    public static string Green => Manager.GetString("Green", System.Globalization.CultureInfo.CurrentUICulture) ?? "Green";
    public static string Color => Manager.GetString("Color", System.Globalization.CultureInfo.CurrentUICulture) ?? "Color";
    public static string DocumentText => Manager.GetString("DocumentText", System.Globalization.CultureInfo.CurrentUICulture) ?? "DocumentText";
    public static string UnsupportedPaste => Manager.GetString("UnsupportedPaste", System.Globalization.CultureInfo.CurrentUICulture) ?? "UnsupportedPaste";
    public static string PlainTextPaste => Manager.GetString("PlainTextPaste", System.Globalization.CultureInfo.CurrentUICulture) ?? "PlainTextPaste";

    /// <summary>
    /// Although declared after the properties, this field is ready first: static field initializers
    /// run when the type initializes, before any property body executes. Each property reads the
    /// field on every call.
    /// </summary>
    static readonly ResourceManager Manager = new("Valrolor.Resources.ResDataEntry", typeof(ResDataEntry).Assembly);
}
