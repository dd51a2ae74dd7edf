/*
 * Calls an order-update URL chosen by the caller with the event id as a query parameter, and reads
 * back a JSON list of orders.
 */
using System.Net.Http.Json;
using Jalrizo.Esc.Sdk.Dtos;
using Volo.Abp.DependencyInjection;

namespace Jalrizo.Esc.Sdk;

public interface IEventingRemoteService
{
    Task<List<RemoteOrderDto>> UpdateOrderAsync(string url, Guid eventId);
}

public class EventingRemoteService(IHttpClientFactory httpClientFactory) : IEventingRemoteService, ITransientDependency
{
    public async Task<List<RemoteOrderDto>> UpdateOrderAsync(string url, Guid eventId)
    {
        using var client = httpClientFactory.CreateClient();
        var uri = $"{url}{(url.Contains('?') ? '&' : '?')}eventId={eventId}";
        // A JSON null body gives an empty list.
        return await client.GetFromJsonAsync<List<RemoteOrderDto>>(uri) ?? [];
    }
}
