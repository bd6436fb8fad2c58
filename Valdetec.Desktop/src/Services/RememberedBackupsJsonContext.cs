using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valdetec.Desktop.Services;

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(PersistedHomeBackups))]
internal sealed partial class RememberedBackupsJsonContext : JsonSerializerContext
{
}
