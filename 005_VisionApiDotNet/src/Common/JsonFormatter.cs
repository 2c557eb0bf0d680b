/*
 * Re-serializes JSON text with Json.NET: Format indents it for reading, and FormatNoIndented
 * collapses it onto one line. Text that fails to parse is returned unchanged instead of throwing,
 * so callers can pass any string.
 */
using Newtonsoft.Json;

namespace VisionApiDotNet.Common
{
    public static class JsonFormatter
    {
        public static string Format(string json)
        {
            try
            {
                dynamic parseJson = JsonConvert.DeserializeObject(json);
                return JsonConvert.SerializeObject(parseJson, Formatting.Indented);
            }
            catch
            {
                return json;
            }
        }

        public static string FormatNoIndented(string json)
        {
            try
            {
                dynamic parseJson = JsonConvert.DeserializeObject(json);
                return JsonConvert.SerializeObject(parseJson, Formatting.None);
            }
            catch
            {
                return json;
            }
        }
    }
}
