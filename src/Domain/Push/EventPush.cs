/*
 * Configures outbound push targets and sends an event item to one of them as JSON over HTTP.
 * PushAsync loads the item by code with details, reads the target, and returns for a disabled
 * target without writing a record. Otherwise it posts the item's fields, label texts and file
 * tokens to the target's URL with its ApiKey header. An EventPushRecord is inserted only after a
 * success status, so each record marks an accepted push.
 */
using System.Text;
using System.Text.Json;
using Jalrizo.Esc.Eventing;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;

namespace Jalrizo.Esc.Push;

public class EventPushItem : AuditedAggregateRoot<Guid>, IMultiTenant
{
    public string Name { get; private set; }
    public string Domain { get; private set; }
    public string Api { get; private set; }
    public string ApiKey { get; private set; }
    public bool Enabled { get; private set; } = true;
    public Guid? TenantId { get; private set; }

    protected EventPushItem()
    {
    }

    public EventPushItem(Guid id, string name, string domain, string api, string apiKey, Guid? tenantId) : base(id)
    {
        // The constructor delegates to Update and always starts enabled. The Id itself is set by
        // the base constructor.
        Update(id, name, domain, api, apiKey, true);
        TenantId = tenantId;
    }

    public void Update(Guid id, string name, string domain, string api, string apiKey, bool enabled)
    {
        Name = name;
        Domain = domain;
        Api = api;
        ApiKey = apiKey;
        Enabled = enabled;
    }
}

public class EventPushRecord : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public string EventCode { get; private set; }
    public Guid PushItemId { get; private set; }
    public Guid DutyOrganizationUnitId { get; private set; }
    public Guid? TenantId { get; private set; }

    protected EventPushRecord()
    {
    }

    public EventPushRecord(Guid id, string eventCode, Guid pushItemId, Guid dutyOrganizationUnitId, Guid? tenantId) : base(id)
    {
        EventCode = eventCode;
        PushItemId = pushItemId;
        DutyOrganizationUnitId = dutyOrganizationUnitId;
        TenantId = tenantId;
    }
}

public interface IEventPushItemRepository : IRepository<EventPushItem, Guid>
{
    Task<EventPushItem> FindAsync(string name);
    Task<List<EventPushItem>> GetListAsync(string filter, int skipCount, int maxResultCount);
    Task<long> GetCountAsync(string filter);
}

public interface IEventPushRecordRepository : IRepository<EventPushRecord, Guid>
{
    Task<bool> UsedWithItemAsync(Guid pushItemId);
    Task<List<EventPushRecord>> GetListAsync(string eventCode, int skipCount, int maxResultCount);
    Task<long> GetCountAsync(string eventCode);
}

public interface IEventItemPushService
{
    Task PushAsync(string eventCode, Guid pushItemId);
}

public class EventItemPushService(IEventItemRepository eventItems, IEventPushItemRepository pushItems,
    IEventPushRecordRepository records, IHttpClientFactory httpClientFactory, IGuidGenerator guidGenerator)
    : IEventItemPushService, ITransientDependency
{
    public async Task PushAsync(string eventCode, Guid pushItemId)
    {
        var e = await eventItems.FindAsync(eventCode) ?? throw new EntityNotFoundException(typeof(EventItem), eventCode);
        var target = await pushItems.GetAsync(pushItemId);
        // A disabled target ends the call quietly: nothing is sent and nothing is recorded.
        if (!target.Enabled) return;

        using var client = httpClientFactory.CreateClient();
        // Slashes are trimmed at the join so exactly one separates the parts: Domain "a/" and Api
        // "/b" become "a/b". JsonSerializerOptions.Web writes camelCase property names, and a
        // label link whose Label is not loaded appears as null in Labels.
        using var request = new HttpRequestMessage(HttpMethod.Post, target.Domain.TrimEnd('/') + "/" + target.Api.TrimStart('/'))
        {
            Content = new StringContent(JsonSerializer.Serialize(new
            {
                e.Id, e.TenantId, e.Code, e.Title, e.Description, e.Status, e.SeverityLevel, e.OccurTime, e.EndTime,
                e.EventSourceId, e.DispatchOrganizationUnitId, e.DutyOrganizationUnitId, e.DutyUserId, e.Submiter,
                e.Contacts, e.LinkMan, e.ContactType, e.Remark, e.DeviceId, e.DeviceName, e.ExtraProperties,
                Labels = e.Labels.Select(x => x.Label?.Text).ToList(),
                FileTokens = e.Attachments.Select(x => x.FileToken).ToList()
            }, JsonSerializerOptions.Web), Encoding.UTF8, "application/json")
        };
        // A null ApiKey is sent as an empty header value. TryAddWithoutValidation skips the header
        // format checks.
        request.Headers.TryAddWithoutValidation("ApiKey", target.ApiKey ?? "");
        using var response = await client.SendAsync(request);
        // A non-success status throws HttpRequestException, so no record is written for a rejected
        // push.
        response.EnsureSuccessStatusCode();

        // The record keeps the item's duty organization unit at push time. It is inserted without
        // an immediate save.
        await records.InsertAsync(new EventPushRecord(guidGenerator.Create(), e.Code, target.Id, e.DutyOrganizationUnitId, e.TenantId));
    }
}
