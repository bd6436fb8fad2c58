using Valdetec.Cloud;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Глобальное облачное подключение: авторизованный <see cref="CloudClient"/> поверх
/// транспорта; освобождает клиента и транспорт вместе.
/// </summary>
internal sealed class ICloudConnection(HttpMessageHandler handler, CloudClient client) : IDisposable
{
    public CloudClient Client { get; } = client;

    public void Dispose()
    {
        // The client is disposed before the handler it sends through, so it never outlives its
        // transport.
        Client.Dispose();
        handler.Dispose();
    }
}
