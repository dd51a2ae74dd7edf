using Hd.AbpFlowable.Flowables;
using Volo.Abp.Domain.Entities;

namespace Jalrizo.Esc.Eventing;

public class EventItemSubscribeLabel : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>
    /// Set only by the constructor and SetLabelName; the private setter keeps other code from
    /// changing it.
    /// </summary>
    public string LableName { get; private set; }
    public Guid UserId { get; private set; }
    public Guid? TenantId { get; private set; }

    /// <summary>
    /// Parameterless constructors like this one let EF Core create instances when reading rows.
    /// </summary>
    protected EventItemSubscribeLabel()
    {
    }

    public EventItemSubscribeLabel(Guid id, string labelName, Guid userId, Guid? tenantId) : base(id)
    {
        LableName = labelName;
        UserId = userId;
        TenantId = tenantId;
    }

    public void SetLabelName(string labelName) => LableName = labelName;
}

public class EventItemTodo : CreationAuditedAggregateRoot<Guid>
{
    public Guid TodoId { get; private set; }
    public string Title { get; private set; }

    protected EventItemTodo()
    {
    }

    public EventItemTodo(Guid id, Guid todoId, string title) : base(id)
    {
        TodoId = todoId;
        Title = title;
    }
}

/// <summary>
/// An Entity rather than an aggregate root, indexed by EventItemId so all records for one item can
/// be fetched together.
/// </summary>
public class EventItemAuditRecord : Entity<Guid>
{
    public Guid EventItemId { get; private set; }
    public string AuditInstanceId { get; private set; }
    public TaskInstanceResult Outcome { get; private set; }
    public Guid UserId { get; private set; }
    public string UserName { get; private set; }
    public DateTime AuditDate { get; private set; }
    public string Remark { get; private set; }

    protected EventItemAuditRecord()
    {
    }

    public EventItemAuditRecord(Guid id, Guid eventItemId, string auditInstanceId, TaskInstanceResult outcome, Guid userId,
        string userName, DateTime auditDate, string remark) : base(id)
    {
        EventItemId = eventItemId;
        AuditInstanceId = auditInstanceId;
        Outcome = outcome;
        UserId = userId;
        UserName = userName;
        AuditDate = auditDate;
        Remark = remark;
    }
}

/// <summary>
/// One row per item and device. MaxImportanceLevel holds a single level for that device.
/// </summary>
public class DeviceInspectResultEventItem : Entity<Guid>, IMultiTenant
{
    public Guid EventItemId { get; private set; }
    public Guid DeviceId { get; private set; }
    public string DeviceName { get; private set; }
    public int MaxImportanceLevel { get; private set; }
    public Guid? TenantId { get; private set; }

    protected DeviceInspectResultEventItem()
    {
    }

    public DeviceInspectResultEventItem(Guid id, Guid eventItemId, Guid deviceId, string deviceName, int maxImportanceLevel,
        Guid? tenantId) : base(id)
    {
        EventItemId = eventItemId;
        DeviceId = deviceId;
        DeviceName = deviceName;
        MaxImportanceLevel = maxImportanceLevel;
        TenantId = tenantId;
    }
}

/// <summary>
/// One row per item and inspect item. The device join in EfCoreEventItemRepository uses these rows
/// to give an item one result row per inspect item.
/// </summary>
public class DeviceInspectItemEventItem : Entity<Guid>, IMultiTenant
{
    public Guid EventItemId { get; private set; }
    public Guid DeviceId { get; private set; }
    public string DeviceName { get; private set; }
    public Guid InspectItemId { get; private set; }
    public string InspectItemName { get; private set; }
    public string Result { get; private set; }
    public int ImportanceLevel { get; private set; }
    public Guid? TenantId { get; private set; }

    protected DeviceInspectItemEventItem()
    {
    }

    public DeviceInspectItemEventItem(Guid id, Guid eventItemId, Guid deviceId, string deviceName, Guid inspectItemId,
        string inspectItemName, string result, int importanceLevel, Guid? tenantId) : base(id)
    {
        EventItemId = eventItemId;
        DeviceId = deviceId;
        DeviceName = deviceName;
        InspectItemId = inspectItemId;
        InspectItemName = inspectItemName;
        Result = result;
        ImportanceLevel = importanceLevel;
        TenantId = tenantId;
    }
}

/// <summary>
/// One row of the device-join query. DeviceId and DeviceName come from an inspect row when there is
/// one, else from the item itself, and in that second case InspectItemId is null.
/// </summary>
public class EventItemWithDevice
{
    public Guid DeviceId { get; set; }
    public string DeviceName { get; set; }
    public Guid? InspectItemId { get; set; }
    public string InspectItemName { get; set; }
    public EventItem Item { get; set; }
}

/// <summary>
/// One row per device from the device grouping query, with the number of matching events and their
/// latest OccurTime.
/// </summary>
public class DeviceEventItem
{
    public Guid DeviceId { get; set; }
    public string DeviceName { get; set; }
    public int EventCount { get; set; }
    public DateTime LastOccurTime { get; set; }
}
