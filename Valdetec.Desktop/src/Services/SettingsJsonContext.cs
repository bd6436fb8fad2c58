namespace Valdetec.Desktop.Services
{
    using global::System.Text.Json.Serialization;

    [JsonSerializable(typeof(global::Valdetec.Desktop.Services.PersistedSettings))]
    [JsonSourceGenerationOptions(WriteIndented=true)]
    internal sealed partial class SettingsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
