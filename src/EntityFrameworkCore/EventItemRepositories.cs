/*
 * Implements the event item queries with EF Core. EfCoreEventItemRepository owns shared static
 * helpers: IncludeDetails loads the child collections and merged children, WhereText does
 * substring search, and Sort applies a dynamic order string. Its list and count methods run the
 * same Filter chain, so counts match lists. The device variants left-join inspect-item rows to
 * produce one row per item and device. The read-only and device repositories reuse these helpers
 * for a simpler search and for per-device totals.
 */
using System.Linq.Dynamic.Core;
using Jalrizo.Esc.Eventing;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrizo.Esc.EntityFrameworkCore;

public class EfCoreEventItemRepository(IDbContextProvider<EscDbContext> provider)
    : EfCoreRepository<EscDbContext, EventItem, Guid>(provider), IEventItemRepository
{
    /// <summary>
    /// Overriding this makes ABP's GetAsync and FindAsync with details use IncludeDetails. One
    /// example is the parent load in EventItemManager.MergeAsync.
    /// </summary>
    public override async Task<IQueryable<EventItem>> WithDetailsAsync() => IncludeDetails(await GetQueryableAsync());

    /// <summary>
    /// Merged children get their labels, attachments, watches and orders, but not their copy-to
    /// users, organization units or own merges. AsSplitQuery runs separate SQL per included
    /// collection instead of one join whose rows multiply with each collection.
    /// </summary>
    public static IQueryable<EventItem> IncludeDetails(IQueryable<EventItem> query) => query
        .Include(x => x.Labels).ThenInclude(x => x.Label)
        .Include(x => x.Attachments)
        .Include(x => x.ItemWatches)
        .Include(x => x.Orders)
        .Include(x => x.CopyToUsers)
        .Include(x => x.OrganizationUnits)
        .Include(x => x.Merges).ThenInclude(x => x.Child).ThenInclude(x => x.Labels).ThenInclude(x => x.Label)
        .Include(x => x.Merges).ThenInclude(x => x.Child).ThenInclude(x => x.Attachments)
        .Include(x => x.Merges).ThenInclude(x => x.Child).ThenInclude(x => x.ItemWatches)
        .Include(x => x.Merges).ThenInclude(x => x.Child).ThenInclude(x => x.Orders)
        .AsSplitQuery();

    /// <summary>
    /// A blank filter adds no condition. Otherwise a substring match in any of title, code or
    /// description keeps the item.
    /// </summary>
    public static IQueryable<EventItem> WhereText(IQueryable<EventItem> query, string filter) =>
        query.WhereIf(!filter.IsNullOrWhiteSpace(), x => x.Title.Contains(filter) || x.Code.Contains(filter) || x.Description.Contains(filter));

    /// <summary>
    /// Sorting is a comma-separated Dynamic LINQ order string, defaulting to OccurTime descending,
    /// and the prefix goes before each trimmed part. Example: "Title, OccurTime desc" with prefix
    /// "Item." becomes "Item.Title,Item.OccurTime desc", which targets the Item property of the
    /// device rows. A name that is not a property fails when Dynamic LINQ parses it.
    /// </summary>
    public static IQueryable<T> Sort<T>(IQueryable<T> query, string sorting, string prefix = "") => query.OrderBy(
        string.Join(",", (sorting.IsNullOrWhiteSpace() ? "OccurTime desc" : sorting).Split(',').Select(x => prefix + x.Trim())));

    /// <summary>
    /// No ordering is applied, so if codes repeat, which matching item comes back is not fixed.
    /// </summary>
    public async Task<EventItem> FindAsync(string code, bool includeDetails = true) =>
        await (includeDetails ? await WithDetailsAsync() : await GetQueryableAsync()).FirstOrDefaultAsync(x => x.Code == code);

    /// <summary>
    /// Uses the base FindAsync by id, which returns null when the item is missing.
    /// </summary>
    public Task<EventItem> FindByIdAsync(Guid id, bool includeDetails = true) => FindAsync(id, includeDetails);

    public async Task<List<EventItem>> GetListAsync(string filter, DateTime? begin, DateTime? end, Guid? creator, Guid? dutyUserId,
        Guid? copyToUserId, Guid? watchUserId, Guid? deviceId, bool? isDeferred, List<EventStatus> statuses,
        List<Guid> organizationUnitIds, List<Guid> eventSourceIds, List<int> severityLevels, List<Guid> labelIds,
        bool includeDetails = false, string sorting = null, int skipCount = 0, int maxResultCount = int.MaxValue)
    {
        var query = Filter(includeDetails ? await WithDetailsAsync() : await GetQueryableAsync(), filter, begin, end, creator,
            dutyUserId, copyToUserId, watchUserId, deviceId, isDeferred, statuses, organizationUnitIds, eventSourceIds, severityLevels, labelIds);
        // Filtering comes first, then sorting, then paging, so pages follow the sort order.
        return await Sort(query, sorting).Skip(skipCount).Take(maxResultCount).ToListAsync();
    }

    /// <summary>
    /// Same filters as GetListAsync, without details, sort or paging.
    /// </summary>
    public async Task<long> GetCountAsync(string filter, DateTime? begin, DateTime? end, Guid? creator, Guid? dutyUserId,
        Guid? copyToUserId, Guid? watchUserId, Guid? deviceId, bool? isDeferred, List<EventStatus> statuses,
        List<Guid> organizationUnitIds, List<Guid> eventSourceIds, List<int> severityLevels, List<Guid> labelIds) =>
        await Filter(await GetQueryableAsync(), filter, begin, end, creator, dutyUserId, copyToUserId, watchUserId, deviceId,
            isDeferred, statuses, organizationUnitIds, eventSourceIds, severityLevels, labelIds).LongCountAsync();

    public async Task<List<EventItemWithDevice>> GetListWithDeviceAsync(string filter, DateTime? begin, DateTime? end, Guid? creator,
        Guid? dutyUserId, Guid? copyToUserId, Guid? watchUserId, Guid? deviceId, bool? isDeferred, List<EventStatus> statuses,
        List<Guid> organizationUnitIds, List<Guid> eventSourceIds, List<int> severityLevels, List<Guid> labelIds,
        bool includeDetails = false, string sorting = null, int skipCount = 0, int maxResultCount = int.MaxValue)
    {
        var query = await WithDeviceAsync(filter, begin, end, creator, dutyUserId, copyToUserId, watchUserId, deviceId, isDeferred,
            statuses, organizationUnitIds, eventSourceIds, severityLevels, labelIds);
        // Paging counts device rows, so a page can hold fewer distinct items than maxResultCount.
        var list = await Sort(query, sorting, "Item.").Skip(skipCount).Take(maxResultCount).ToListAsync();
        if (includeDetails)
        {
            // Each item is loaded once with details and shared. An item on two device rows gives
            // one id, and both rows then point at the same loaded instance.
            var ids = list.Select(x => x.Item.Id).Distinct().ToList();
            var items = await (await WithDetailsAsync()).Where(x => ids.Contains(x.Id)).ToListAsync();
            list.ForEach(x => x.Item = items.First(i => i.Id == x.Item.Id));
        }
        return list;
    }

    /// <summary>
    /// Counts device rows, so an item with three inspect rows adds three.
    /// </summary>
    public async Task<long> GetCountWithDeviceAsync(string filter, DateTime? begin, DateTime? end, Guid? creator, Guid? dutyUserId,
        Guid? copyToUserId, Guid? watchUserId, Guid? deviceId, bool? isDeferred, List<EventStatus> statuses,
        List<Guid> organizationUnitIds, List<Guid> eventSourceIds, List<int> severityLevels, List<Guid> labelIds) =>
        await (await WithDeviceAsync(filter, begin, end, creator, dutyUserId, copyToUserId, watchUserId, deviceId, isDeferred,
            statuses, organizationUnitIds, eventSourceIds, severityLevels, labelIds)).LongCountAsync();

    private async Task<IQueryable<EventItemWithDevice>> WithDeviceAsync(string filter, DateTime? begin, DateTime? end, Guid? creator,
        Guid? dutyUserId, Guid? copyToUserId, Guid? watchUserId, Guid? deviceId, bool? isDeferred, List<EventStatus> statuses,
        List<Guid> organizationUnitIds, List<Guid> eventSourceIds, List<int> severityLevels, List<Guid> labelIds)
    {
        // deviceId is passed as null here so the device test below applies to the joined device,
        // not only to the item's own DeviceId.
        var events = Filter(await GetQueryableAsync(), filter, begin, end, creator, dutyUserId, copyToUserId, watchUserId, null,
            isDeferred, statuses, organizationUnitIds, eventSourceIds, severityLevels, labelIds);
        // Left join: an item keeps one row per inspect row, and an item with none stays only if it
        // has its own DeviceId. When inspect rows exist, the item's own device gives no row.
        // Example: an item on device D1 with inspect rows for D2 and D3 yields a D2 row and a D3
        // row, and filtering by D1 returns nothing for it.
        return from e in events
            join d in (await GetDbContextAsync()).Set<DeviceInspectItemEventItem>() on e.Id equals d.EventItemId into ds
            from d in ds.DefaultIfEmpty()
            where (d != null || e.DeviceId != null) && (deviceId == null || (d != null ? d.DeviceId : e.DeviceId) == deviceId)
            select new EventItemWithDevice
            {
                // DeviceId.Value is only reached when there is no inspect row, and in that case
                // the where clause has already required DeviceId to be set.
                DeviceId = d != null ? d.DeviceId : e.DeviceId.Value,
                DeviceName = d != null ? d.DeviceName : e.DeviceName,
                InspectItemId = d != null ? d.InspectItemId : null,
                InspectItemName = d != null ? d.InspectItemName : null,
                Item = e
            };
    }

    private static IQueryable<EventItem> Filter(IQueryable<EventItem> query, string filter, DateTime? begin, DateTime? end,
        Guid? creator, Guid? dutyUserId, Guid? copyToUserId, Guid? watchUserId, Guid? deviceId, bool? isDeferred,
        List<EventStatus> statuses, List<Guid> organizationUnitIds, List<Guid> eventSourceIds, List<int> severityLevels,
        List<Guid> labelIds) => WhereText(query, filter)
        .WhereIf(begin.HasValue, x => x.OccurTime >= begin)
        .WhereIf(end.HasValue, x => x.OccurTime <= end)
        .WhereIf(creator.HasValue, x => x.CreatorId == creator)
        .WhereIf(dutyUserId.HasValue, x => x.DutyUserId == dutyUserId)
        .WhereIf(copyToUserId.HasValue, x => x.CopyToUsers.Any(u => u.UserId == copyToUserId))
        .WhereIf(watchUserId.HasValue, x => x.ItemWatches.Any(u => u.UserId == watchUserId))
        .WhereIf(deviceId.HasValue, x => x.DeviceId == deviceId)
        .WhereIf(isDeferred == true, x => x.TodoId != null)
        .WhereIf(isDeferred == false, x => x.TodoId == null)
        .WhereIf(!statuses.IsNullOrEmpty(), x => statuses.Contains(x.Status))
        .WhereIf(!organizationUnitIds.IsNullOrEmpty(), x => organizationUnitIds.Contains(x.DutyOrganizationUnitId) ||
            organizationUnitIds.Contains(x.DispatchOrganizationUnitId) || x.OrganizationUnits.Any(o => organizationUnitIds.Contains(o.OrganizationUnitId)))
        .WhereIf(!eventSourceIds.IsNullOrEmpty(), x => eventSourceIds.Contains(x.EventSourceId))
        .WhereIf(!severityLevels.IsNullOrEmpty(), x => severityLevels.Contains(x.SeverityLevel))
        .WhereIf(!labelIds.IsNullOrEmpty(), x => x.Labels.Any(l => labelIds.Contains(l.LabelId)));
}

public class EfCoreEventItemReadOnlyRepository(IDbContextProvider<EscDbContext> provider)
    : EfCoreRepository<EscDbContext, EventItem, Guid>(provider), IEventItemReadOnlyRepository
{
    /// <summary>
    /// Search always loads details and applies the default sort when sorting is blank.
    /// </summary>
    public async Task<List<EventItem>> SearchAsync(string filterText = null, Guid? deviceId = null, string sorting = null,
        int skipCount = 0, int maxResultCount = int.MaxValue) =>
        await EfCoreEventItemRepository.Sort(EfCoreEventItemRepository.IncludeDetails(await QueryAsync(filterText, deviceId)), sorting)
            .Skip(skipCount).Take(maxResultCount).ToListAsync();

    public async Task<long> GetCountAsync(string filterText = null, Guid? deviceId = null) =>
        await (await QueryAsync(filterText, deviceId)).LongCountAsync();

    /// <summary>
    /// Applies only the text filter and the item's own DeviceId, none of the other filters.
    /// </summary>
    private async Task<IQueryable<EventItem>> QueryAsync(string filter, Guid? deviceId) =>
        EfCoreEventItemRepository.WhereText(await GetQueryableAsync(), filter)
        .WhereIf(deviceId.HasValue, x => x.DeviceId == deviceId);
}

public class EfCoreDeviceEventItemRepository(IDbContextProvider<EscDbContext> provider)
    : EfCoreRepository<EscDbContext, EventItem, Guid>(provider), IDeviceEventItemRepository
{
    /// <summary>
    /// Groups items that have a DeviceId. When names differ within a group, DeviceName is the
    /// greatest one. EventCount and LastOccurTime cover only items that pass the name filter. Pages
    /// are ordered by latest occurrence first, and maxResultCount comes before skipCount.
    /// </summary>
    public async Task<List<DeviceEventItem>> GetDeviceListAsync(string filter, int maxResultCount, int skipCount) =>
        await (await QueryAsync(filter)).GroupBy(x => x.DeviceId.Value).Select(g => new DeviceEventItem
            {
                DeviceId = g.Key,
                DeviceName = g.Max(x => x.DeviceName),
                EventCount = g.Count(),
                LastOccurTime = g.Max(x => x.OccurTime)
            })
            .OrderByDescending(x => x.LastOccurTime).Skip(skipCount).Take(maxResultCount).ToListAsync();

    /// <summary>
    /// Counts distinct devices among the filtered items, matching the number of groups in the list
    /// query.
    /// </summary>
    public async Task<long> GetDeviceCountAsync(string filter) =>
        await (await QueryAsync(filter)).Select(x => x.DeviceId).Distinct().LongCountAsync();

    /// <summary>
    /// The name filter applies to each item before grouping. Example: with items named "Pump A" and
    /// "Pump-A" on one device, filter "Pump A" gives that device an EventCount of 1.
    /// </summary>
    private async Task<IQueryable<EventItem>> QueryAsync(string filter) => (await GetQueryableAsync())
        .Where(x => x.DeviceId != null).WhereIf(!filter.IsNullOrWhiteSpace(), x => x.DeviceName.Contains(filter));
}
