using Newtonsoft.Json;

namespace CoreToolKit.IO
{
    /// <summary>
    /// Fournit les paramètres JSON partagés par le Serializer.
    /// </summary>
    public interface IJsonSettingsProvider
    {
        JsonSerializerSettings GetSettings();
    }
}
