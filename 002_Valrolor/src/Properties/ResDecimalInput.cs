using System.CodeDom.Compiler;
using System.Globalization;

namespace Valrolor.Properties;

[GeneratedCode("ValrolorResx", "1.0")]
public static class ResDecimalInput
{
    public static System.Resources.ResourceManager ResourceManager { get; } = new("Valrolor.Resources.ResDecimalInput", typeof(ResDecimalInput).Assembly);
    public static string InvalidNumber => ResourceManager.GetString("InvalidNumber", CultureInfo.CurrentUICulture);
}
