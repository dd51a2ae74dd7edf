/*
 * The event aggregate and its enums. An EventItem holds its fields plus child collections for
 * labels, attachments, watches, orders, merges, copy-to users and linked organization units.
 * Status, end time, device, count, audit instance and discussion channel change only through its
 * methods. Its add methods skip entries already present, so repeating a call leaves one entry.
 * GetExtraPropertyValue turns any stored extra property into text.
 */
using System.Text.Json;
using Hd.AbpExtensions.Enums;
using Jalrizo.Esc.Labels;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Json;

namespace Jalrizo.Esc.Eventing;

/// <summary>
/// Each member has an explicit number, so reordering members keeps every status's integer value.
/// </summary>
public enum EventStatus
{
    Untreated = 0,
    Processing = 1,
    Closed = 2,
    Ignore = 3,
    Archiving = 4,
    DelayProcess = 5,
    Merged = 6,
    Returned = 7,
    Discussion = 8
}

/// <summary>
/// Values are implicit, 0 to 11 in declaration order, so inserting a member shifts every later
/// value. The byte base limits values to 0–255.
/// </summary>
public enum EventRecordMessageType : byte
{
    Event,
    Ignore,
    Merge,
    Order,
    Watch,
    Review,
    End,
    Other,
    Flow,
    MessageTip,
    System,
    SystemInfo
}

public class EventItem : AuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    /// <summary>
    /// Assignable only within this assembly, so outside code cannot change an event's code.
    /// </summary>
    public string Code { get; internal set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public int? TimeLimit { get; set; }
    public string Submiter { get; set; }
    public DateTime OccurTime { get; set; }
    public DateTime? EndTime { get; private set; }
    public Guid? StandardId { get; set; }
    public Guid EventSourceId { get; set; }
    public Guid DispatchOrganizationUnitId { get; set; }
    public Guid DutyOrganizationUnitId { get; set; }
    public Guid? DutyUserId { get; set; }
    public string Contacts { get; set; }
    public string LinkMan { get; set; }
    public int SeverityLevel { get; set; }
    public ContactType ContactType { get; set; }
    public string EventIdentifer { get; set; }
    public string Remark { get; set; }
    /// <summary>
    /// Changes only through SetStatus or End.
    /// </summary>
    public EventStatus Status { get; private set; }
    public DateTime? TransferTime { get; set; }
    public Guid? TodoId { get; set; }
    public Guid? DeviceId { get; private set; }
    public string DeviceName { get; private set; }
    public int EventSumCount { get; private set; }
    public string CurrentAuditInstanceId { get; private set; }
    public string DiscussChannelId { get; private set; }

    public ICollection<EventItemLabel> Labels { get; private set; } = [];
    public ICollection<EventItemAttachment> Attachments { get; private set; } = [];
    public ICollection<EventItemWatch> ItemWatches { get; private set; } = [];
    public ICollection<EventItemOrder> Orders { get; private set; } = [];
    public ICollection<EventItemMerge> Merges { get; private set; } = [];
    public ICollection<EventItemCopyToUser> CopyToUsers { get; private set; } = [];
    public ICollection<EventItemOrganizationUnit> OrganizationUnits { get; private set; } = [];

    /// <summary>
    /// Lets EF Core create instances when loading. Code creates events through the other
    /// constructor, which fixes TenantId.
    /// </summary>
    protected EventItem()
    {
    }

    public EventItem(Guid id, Guid? tenantId) : base(id) => TenantId = tenantId;

    public void SetStatus(EventStatus status) => Status = status;
    public void SetDeviceId(Guid deviceId) => DeviceId = deviceId;
    public void SetDeviceName(string deviceName) => DeviceName = deviceName;
    public void SetEventSumCount(int count) => EventSumCount = count;
    public void SetCurrentAuditInstanceId(string id) => CurrentAuditInstanceId = id;
    public void SetDiscussChannelId(string channelId) => DiscussChannelId = channelId;

    /// <summary>
    /// The only place EndTime is set. SetStatus leaves EndTime unchanged, so a reopened event keeps
    /// its old end time.
    /// </summary>
    public void End(DateTime time)
    {
        Status = EventStatus.Closed;
        EndTime = time;
    }

    public void WatchEvent(Guid userId)
    {
        // Adds only when the user has no watch yet, so watching twice leaves one entry; UnWatch
        // removes every match.
        if (ItemWatches.All(x => x.UserId != userId)) ItemWatches.Add(new EventItemWatch(Id, userId));
    }

    public void UnWatch(Guid userId) => ItemWatches.RemoveAll(x => x.UserId == userId);

    public void CopyToUser(Guid userId)
    {
        if (CopyToUsers.All(x => x.UserId != userId)) CopyToUsers.Add(new EventItemCopyToUser(Id, userId));
    }

    public void AddLabel(EventLabel label)
    {
        // Compares by label id and keeps the label object on the join entry.
        if (Labels.All(x => x.LabelId != label.Id)) Labels.Add(new EventItemLabel(Id, label));
    }

    public void RemoveLabel(Guid labelId) => Labels.RemoveAll(x => x.LabelId == labelId);

    public void AddAttachment(string fileToken)
    {
        // Tokens compare by exact, case-sensitive text, so tokens differing only in case are both
        // kept.
        if (Attachments.All(x => x.FileToken != fileToken)) Attachments.Add(new EventItemAttachment(Id, fileToken));
    }

    public void LinkOrganizationUnit(Guid organizationUnitId)
    {
        if (OrganizationUnits.All(x => x.OrganizationUnitId != organizationUnitId))
            OrganizationUnits.Add(new EventItemOrganizationUnit(Id, organizationUnitId));
    }

    public void UpdateOrderStatus(string orderCode, string orderTitle, string status)
    {
        // Upserts by exact order code. With order "A" present, ("A", "Pump", "Done") rewrites its
        // title and status, while ("B", …) adds a new order. An existing order's code is never
        // changed.
        var order = Orders.FirstOrDefault(x => x.OrderCode == orderCode);
        if (order == null)
        {
            Orders.Add(new EventItemOrder(Id, orderCode, orderTitle, status));
            return;
        }
        order.OrderTitle = orderTitle;
        order.Statu = status;
    }

    /// <summary>
    /// A missing key or a null value gives null. A string JsonElement is unwrapped, so "abc" comes
    /// back without quotes. Any other JsonElement returns its raw JSON, such as 5 or {"a":1}, and
    /// other objects go through the given serializer. The string-element case must stay ahead of
    /// the general JsonElement case, or strings would return quoted.
    /// </summary>
    public string GetExtraPropertyValue(string name, IJsonSerializer jsonSerializer) =>
        ExtraProperties.TryGetValue(name, out var value) ? value switch
        {
            null => null,
            string s => s,
            JsonElement { ValueKind: JsonValueKind.String } e => e.GetString(),
            JsonElement e => e.GetRawText(),
            _ => jsonSerializer.Serialize(value)
        } : null;
}

public class EventItemLabel
{
    public Guid EventItemId { get; private set; }
    public Guid LabelId { get; private set; }
    public EventLabel Label { get; private set; }

    protected EventItemLabel()
    {
    }

    /// <summary>
    /// Copies the label's Id into LabelId, so the key and the navigation agree.
    /// </summary>
    public EventItemLabel(Guid eventItemId, EventLabel label)
    {
        EventItemId = eventItemId;
        LabelId = label.Id;
        Label = label;
    }
}

public class EventItemAttachment(Guid eventItemId, string fileToken)
{
    public Guid EventItemId { get; private set; } = eventItemId;
    public string FileToken { get; private set; } = fileToken;
}

public class EventItemWatch(Guid eventItemId, Guid userId)
{
    public Guid EventItemId { get; private set; } = eventItemId;
    public Guid UserId { get; private set; } = userId;
}

public class EventItemCopyToUser(Guid eventItemId, Guid userId)
{
    public Guid EventItemId { get; private set; } = eventItemId;
    public Guid UserId { get; private set; } = userId;
}

public class EventItemOrganizationUnit(Guid eventItemId, Guid organizationUnitId)
{
    public Guid EventItemId { get; private set; } = eventItemId;
    public Guid OrganizationUnitId { get; private set; } = organizationUnitId;
}

/// <summary>
/// OrderTitle and Statu have public setters so UpdateOrderStatus can change them, while OrderCode
/// stays fixed.
/// </summary>
public class EventItemOrder(Guid eventItemId, string orderCode, string orderTitle, string statu)
{
    public Guid EventItemId { get; private set; } = eventItemId;
    public string OrderCode { get; private set; } = orderCode;
    public string OrderTitle { get; set; } = orderTitle;
    public string Statu { get; set; } = statu;
}

public class EventItemMerge
{
    public Guid ParentId { get; private set; }
    public Guid ChildId { get; private set; }
    public EventItem Child { get; private set; }

    protected EventItemMerge()
    {
    }

    /// <summary>
    /// ChildId is copied from the child entity, so the key and the navigation agree.
    /// </summary>
    public EventItemMerge(Guid parentId, EventItem child)
    {
        ParentId = parentId;
        ChildId = child.Id;
        Child = child;
    }
}
