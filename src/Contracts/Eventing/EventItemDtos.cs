/*
 * Request shapes for event operations: creating, querying, editing, ignoring, merging, handling
 * and completing events, plus orders, copy-to users, to-do conversion, device lookups, labels and
 * audit records. Most are plain fields. CreateEventInput and GetEventItemsInput add logic: each
 * builds a text key from its contents. CreateEventInput can also copy itself with detached
 * collections, so one input can be varied without touching the original.
 */
using Hd.AbpExtensions.Enums;
using Volo.Abp;
using Volo.Abp.Application.Dtos;

namespace Jalrizo.Esc.Eventing.Dtos;

public class CreateEventInput
{
    public Guid EventSourceId { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string Submiter { get; set; }
    public DateTime? Time { get; set; }
    public Guid DispatchOrganizationUnitId { get; set; }
    public string Contacts { get; set; }
    public string LinkMan { get; set; }
    public int SeverityLevel { get; set; }
    public ContactType ContactType { get; set; }
    public string EventIdentifer { get; set; }
    public string EventIdentity { get; set; }
    public bool IgnoreCache { get; set; }
    public List<string> Labels { get; set; } = [];
    public List<string> FileTokens { get; set; } = [];
    public Dictionary<string, NameValue> ExtraProperties { get; set; }
    public DeviceInspectResultDto DeviceResult { get; set; }
    public List<DeviceInspectItemResultDto> DeviceInspectItemResults { get; set; }

    /// <summary>
    /// Joins source id, title and description with colons. A source id G, title "Leak" and
    /// description "Valve 3" give "G:Leak:Valve 3", and a null title or description becomes empty
    /// text. Time, labels and the other fields do not affect the key.
    /// </summary>
    public string ToKey() => $"{EventSourceId}:{Title}:{Description}";

    public CreateEventInput Clone()
    {
        // MemberwiseClone copies scalars and references only, so the lines below give the copy its
        // own collections. Labels and FileTokens must be non-null for the spread. ExtraProperties
        // and DeviceInspectItemResults stay null when null. The NameValue values, the list
        // elements and DeviceResult remain shared with the original.
        var c = (CreateEventInput)MemberwiseClone();
        c.Labels = [.. Labels];
        c.FileTokens = [.. FileTokens];
        c.ExtraProperties = ExtraProperties == null ? null : new(ExtraProperties);
        c.DeviceInspectItemResults = DeviceInspectItemResults?.ToList();
        return c;
    }
}

public class DeviceInspectResultDto
{
    public Guid DeviceId { get; set; }
    public string DeviceName { get; set; }
    public int MaxImportanceLevel { get; set; }
}

public class DeviceInspectItemResultDto
{
    public Guid DeviceId { get; set; }
    public string DeviceName { get; set; }
    public Guid InspectItemId { get; set; }
    public string InspectItemName { get; set; }
    public string Result { get; set; }
    public int ImportanceLevel { get; set; }
}

public class DeviceInfo
{
    public string DeviceId { get; set; }
    public string DeviceName { get; set; }
    public string DeviceCode { get; set; }
}

public class GetEventItemsInput : PagedAndSortedResultRequestDto
{
    public string Filter { get; set; }
    public DateTime? BeginDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int? TabIndex { get; set; }
    public List<EventStatus> Statuses { get; set; } = [];
    public Guid? EventSourceId { get; set; }
    public List<Guid> EventSourceIds { get; set; } = [];
    public Guid? Creator { get; set; }
    public Guid? DutyUserId { get; set; }
    public Guid? CopyToUserId { get; set; }
    public bool Watching { get; set; }
    public Guid? DeviceId { get; set; }
    public bool? IsDeferred { get; set; }
    public List<Guid> OrganizationUnitIds { get; set; } = [];
    public bool IncludeChildOrgs { get; set; }
    public bool GetAll { get; set; }
    public List<string> Labels { get; set; } = [];
    public bool WatchLabel { get; set; }
    public int? Severity { get; set; }
    public List<int> Severities { get; set; } = [];

    /// <summary>
    /// Every filter, the sort and both paging values go into the key, so requests differing only in
    /// page give different keys. string.Join prints null as empty text, enums by name and bools as
    /// True or False. Filter "pump" with Statuses [Untreated, Closed] and all else default starts
    /// "pump||||Untreated,Closed|".
    /// </summary>
    public string Key() => string.Join("|", Filter, BeginDate, EndDate, TabIndex, string.Join(",", Statuses),
        EventSourceId, string.Join(",", EventSourceIds), Creator, DutyUserId, CopyToUserId, Watching, DeviceId,
        IsDeferred, string.Join(",", OrganizationUnitIds), IncludeChildOrgs, GetAll, string.Join(",", Labels),
        WatchLabel, Severity, string.Join(",", Severities), Sorting, SkipCount, MaxResultCount);
}

public class EditEventItemInput
{
    public string Title { get; set; }
    public int? TimeLimit { get; set; }
    public Guid? StandardId { get; set; }
    public string Remark { get; set; }
    public Guid DutyOrganizationUnitId { get; set; }
    public Guid? UserId { get; set; }
    public string Contacts { get; set; }
    public string LinkMan { get; set; }
    public int SeverityLevel { get; set; }
    public List<string> Labels { get; set; } = [];
    public List<string> FileTokens { get; set; } = [];
}

public class IgnoreEventInput
{
    public List<Guid> Items { get; set; } = [];
}

public class MergeEventInput
{
    public Guid ToEventItemId { get; set; }
    public List<Guid> Children { get; set; } = [];
    public string Topic { get; set; }
}

public class HandleEventInput
{
    public string EventCode { get; set; }
    public string Content { get; set; }
    public string Remark { get; set; }
    public EventRecordMessageType MessageType { get; set; }
    public List<string> Files { get; set; }
}

public class CompleteEventInput
{
    public string EventCode { get; set; }
    public string Description { get; set; }
}

public class GetHandleRecordDto : PagedResultRequestDto
{
    public string EventCode { get; set; }
    /// <summary>
    /// The default -1 lies outside EventRecordMessageType's values 0 to 11, so it cannot match a
    /// real message type.
    /// </summary>
    public int MessageType { get; set; } = -1;
}

public class CreateOrderDto
{
    public string EventCode { get; set; }
    public string OrderCode { get; set; }
    public string OrderTitle { get; set; }
}

public class EventItemOrderDto
{
    public string EventCode { get; set; }
    public string OrderCode { get; set; }
    public string OrderTitle { get; set; }
    public string OrderStatu { get; set; }
}

public class EventCopyToUserDto
{
    public string EventCode { get; set; }
    public List<Guid> Users { get; set; } = [];
}

public class EventItemConvertTodoDto
{
    public Guid EventItemId { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public DateTime? BeginTime { get; set; }
    public DateTime? EndTime { get; set; }
    public Guid? OrganizationUnitId { get; set; }
    public Guid? UserId { get; set; }
    public Guid? DeviceId { get; set; }
}

public class DeviceEventOutput
{
    public Guid DeviceId { get; set; }
    public string DeviceName { get; set; }
    public Guid? InspectItemId { get; set; }
    public string InspectItemName { get; set; }
    public EventItemDto Item { get; set; }
}

public class GetDeviceListRequestDto : PagedResultRequestDto
{
    public string Filter { get; set; }
}

/// <summary>
/// Add is 0, so an input whose Action is never set means Add.
/// </summary>
public enum UpdateEventLabelsActions
{
    Add,
    Delete
}

public class UpdateEventLabelsInput
{
    public Guid EventId { get; set; }
    public UpdateEventLabelsActions Action { get; set; }
    public List<string> Labels { get; set; } = [];
}

public class GetAuditRecordsRequestDto
{
    public Guid EventItemId { get; set; }
    public string CurrentAuditInstanceId { get; set; }
}
