using Volo.Abp.Domain.Repositories;

namespace Jalrizo.Esc.Eventing;

public interface IEventItemRepository : IRepository<EventItem, Guid>
{
    /// <summary>
    /// Details load by default here, while the list methods default to no details.
    /// </summary>
    Task<EventItem> FindAsync(string code, bool includeDetails = true);

    Task<EventItem> FindByIdAsync(Guid id, bool includeDetails = true);

    Task<List<EventItem>> GetListAsync(string filter, DateTime? begin, DateTime? end, Guid? creator, Guid? dutyUserId,
        Guid? copyToUserId, Guid? watchUserId, Guid? deviceId, bool? isDeferred, List<EventStatus> statuses,
        List<Guid> organizationUnitIds, List<Guid> eventSourceIds, List<int> severityLevels, List<Guid> labelIds,
        bool includeDetails = false, string sorting = null, int skipCount = 0, int maxResultCount = int.MaxValue);

    Task<long> GetCountAsync(string filter, DateTime? begin, DateTime? end, Guid? creator, Guid? dutyUserId,
        Guid? copyToUserId, Guid? watchUserId, Guid? deviceId, bool? isDeferred, List<EventStatus> statuses,
        List<Guid> organizationUnitIds, List<Guid> eventSourceIds, List<int> severityLevels, List<Guid> labelIds);

    /// <summary>
    /// Returns one row per item and device link rather than one per item, so the same item can
    /// appear several times.
    /// </summary>
    Task<List<EventItemWithDevice>> GetListWithDeviceAsync(string filter, DateTime? begin, DateTime? end, Guid? creator,
        Guid? dutyUserId, Guid? copyToUserId, Guid? watchUserId, Guid? deviceId, bool? isDeferred, List<EventStatus> statuses,
        List<Guid> organizationUnitIds, List<Guid> eventSourceIds, List<int> severityLevels, List<Guid> labelIds,
        bool includeDetails = false, string sorting = null, int skipCount = 0, int maxResultCount = int.MaxValue);

    /// <summary>
    /// Counts joined rows, not distinct items.
    /// </summary>
    Task<long> GetCountWithDeviceAsync(string filter, DateTime? begin, DateTime? end, Guid? creator, Guid? dutyUserId,
        Guid? copyToUserId, Guid? watchUserId, Guid? deviceId, bool? isDeferred, List<EventStatus> statuses,
        List<Guid> organizationUnitIds, List<Guid> eventSourceIds, List<int> severityLevels, List<Guid> labelIds);
}

public interface IEventItemReadOnlyRepository
{
    Task<List<EventItem>> SearchAsync(string filterText = null, Guid? deviceId = null, string sorting = null,
        int skipCount = 0, int maxResultCount = int.MaxValue);

    Task<long> GetCountAsync(string filterText = null, Guid? deviceId = null);
}

public interface IDeviceEventItemRepository
{
    /// <summary>
    /// Note that maxResultCount comes before skipCount here.
    /// </summary>
    Task<List<DeviceEventItem>> GetDeviceListAsync(string filter, int maxResultCount, int skipCount);

    Task<long> GetDeviceCountAsync(string filter);
}

public interface IEventItemSubscribeLabelRepository : IRepository<EventItemSubscribeLabel, Guid>
{
    Task<List<EventItemSubscribeLabel>> GetListAsync(Guid userId);

    Task<List<EventItemSubscribeLabel>> GetPagedListAsync(Guid userId, int skipCount, int maxResultCount);

    Task<long> GetCountAsync(Guid userId);
}

public interface IEventItemTodoRepository : IRepository<EventItemTodo, Guid>;

public interface IEventItemAuditRecordRepository : IRepository<EventItemAuditRecord, Guid>;
