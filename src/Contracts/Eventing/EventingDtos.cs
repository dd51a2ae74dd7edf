/*
 * Shapes returned and accepted by the event services: the full event view, its orders, event and
 * handle records, search, label subscriptions, to-do links, per-device totals and audit records.
 * EventItemDto pairs ids with display text fields such as StatusDisplay and DutyOrganizationUnit.
 * These are separate properties, not derived from the ids here. Child events of the same type nest
 * in Children.
 */
using Hd.AbpExtensions.Enums;
using Hd.AbpFlowable.Flowables;
using Volo.Abp.Application.Dtos;

namespace Jalrizo.Esc.Eventing;

public class EventItemDto : CreationAuditedEntityDto<Guid>
{
    public Guid? TenantId { get; set; }
    public string Code { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public EventStatus Status { get; set; }
    public string StatusDisplay { get; set; }
    public int SeverityLevel { get; set; }
    public DateTime OccurTime { get; set; }
    public Guid EventSourceId { get; set; }
    public Guid DispatchOrganizationUnitId { get; set; }
    public string DispatchOrganizationUnit { get; set; }
    public Guid DutyOrganizationUnitId { get; set; }
    public string DutyOrganizationUnit { get; set; }
    public Guid? DutyUserId { get; set; }
    public string Contacts { get; set; }
    public string LinkMan { get; set; }
    public ContactType ContactType { get; set; }
    public string Remark { get; set; }
    public Guid? TodoId { get; set; }
    public Guid? DeviceId { get; set; }
    public string DeviceName { get; set; }
    public int EventSumCount { get; set; }
    public string CurrentAuditInstanceId { get; set; }
    public string DiscussChannelId { get; set; }
    public List<string> Labels { get; set; } = [];
    public List<string> FileTokens { get; set; } = [];
    public List<Guid> WatchingUsers { get; set; } = [];
    public List<EventOrderDto> Orders { get; set; } = [];
    /// <summary>
    /// OrderTitles is a single string beside the Orders list; nothing here derives one from the
    /// other.
    /// </summary>
    public string OrderTitles { get; set; }
    /// <summary>
    /// Each child is itself an EventItemDto, so Children can nest to any depth.
    /// </summary>
    public List<EventItemDto> Children { get; set; } = [];
}

public class EventOrderDto
{
    public string OrderCode { get; set; }
    public string OrderTitle { get; set; }
    public string Status { get; set; }
}

public class CreateEventRecordDto
{
    public string EventCode { get; set; }
    public string Content { get; set; }
    public string SysDesc { get; set; }
    public Guid UserId { get; set; }
    public EventRecordMessageType MessageType { get; set; }
    public List<string> Files { get; set; }
    public string EntityId { get; set; }
    /// <summary>
    /// Starts as an empty dictionary, so entries can be added without a null check.
    /// </summary>
    public Dictionary<string, string> ExtraProperties { get; set; } = new();
}

public class CreateEventHandleRecordDto
{
    public Guid EventId { get; set; }
    public Guid UserId { get; set; }
    public string UserName { get; set; }
    public string Remark { get; set; }
    /// <summary>
    /// Defaults to empty text rather than null when the sender omits it.
    /// </summary>
    public string RemarkImages { get; set; } = "";
    public bool IsCompleted { get; set; }
}

/// <summary>
/// Both open DTOs declare no members, so a body bound to them carries no fields.
/// </summary>
public class OpenCreateEventDto;

public class OpenUpdateEventDto;

public class EventItemListRequestDto : PagedAndSortedResultRequestDto
{
    public string Filter { get; set; }
    public Guid? DeviceId { get; set; }
}

/// <summary>
/// Adds nothing to PagedResultRequestDto, so subscriptions are fetched by paging alone.
/// </summary>
public class GetSubscribeInput : PagedResultRequestDto;

public class EventItemSubscribeLabelDto : EntityDto<Guid>
{
    public string LableName { get; set; }
    public Guid UserId { get; set; }
}

public class EventItemTodoDto : EntityDto<Guid>
{
    public Guid TodoId { get; set; }
    public string Title { get; set; }
}

public class DeviceEventItemDto
{
    public Guid DeviceId { get; set; }
    public string DeviceName { get; set; }
    public int EventCount { get; set; }
    public DateTime LastOccurTime { get; set; }
}

public class EventItemAuditRecordDto : EntityDto<Guid>
{
    public Guid EventItemId { get; set; }
    public string AuditInstanceId { get; set; }
    public TaskInstanceResult Outcome { get; set; }
    public Guid UserId { get; set; }
    public string UserName { get; set; }
    public DateTime AuditDate { get; set; }
    public string Remark { get; set; }
}
