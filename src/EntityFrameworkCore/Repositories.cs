/*
 * Entity Framework Core repositories for the ESC entities. Each class extends ABP's
 * EfCoreRepository over EscDbContext and adds only the lookups, filters and paging its entity
 * needs; three of them add nothing. Sorting passed as a string goes through
 * System.Linq.Dynamic.Core, so a caller names a property, optionally followed by "desc". Optional
 * filters use WhereIf, which adds the predicate only when the filter is not blank. The push item
 * and push record repositories build their filtered query once, in a private QueryAsync shared by
 * the paged list and the count, so the total agrees with the pages.
 */
using System.Linq.Dynamic.Core;
using Jalrizo.Esc.Eventing;
using Jalrizo.Esc.Labels;
using Jalrizo.Esc.Push;
using Jalrizo.Esc.Sources;
using Jalrizo.Esc.Standards;
using Jalrizo.Esc.Transfers;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrizo.Esc.EntityFrameworkCore;

public class EfCoreEventSourceRepository(IDbContextProvider<EscDbContext> provider)
    : EfCoreRepository<EscDbContext, EventSource, Guid>(provider), IEventSourceRepository
{
    /// <summary>
    /// The sorting string is parsed by Dynamic LINQ, for example "Display desc". A null or
    /// whitespace value falls back to ascending Display. A member name that does not exist makes
    /// Dynamic LINQ throw when the query is built.
    /// </summary>
    public async Task<List<EventSource>> GetListAsync(string sorting) =>
        await (await GetQueryableAsync()).OrderBy(sorting.IsNullOrWhiteSpace() ? "Display" : sorting).ToListAsync();

    /// <summary>
    /// Returns null when no source has that exact Display. With no ordering, which duplicate is
    /// returned is not defined.
    /// </summary>
    public Task<EventSource> FindByDisplayAsync(string display) => FirstOrDefaultAsync(x => x.Display == display);

    /// <summary>
    /// Uses the base predicate overload, so the online sources come back unsorted and unpaged.
    /// </summary>
    public Task<List<EventSource>> GetOnlinesAsync() => GetListAsync(x => x.Online);
}

public class EfCoreEventStandardRepository(IDbContextProvider<EscDbContext> provider)
    : EfCoreRepository<EscDbContext, EventStandard, Guid>(provider), IEventStandardRepository
{
    /// <summary>
    /// Takes maxResultCount before skipCount, the reverse of the push repositories below. Sorting
    /// comes before Skip/Take so that pages are stable: skipCount 20 with maxResultCount 10 gives
    /// the 21st to 30th standards in sorted order.
    /// </summary>
    public async Task<List<EventStandard>> GetListAsync(string sorting, int maxResultCount, int skipCount) =>
        await (await GetQueryableAsync()).OrderBy(sorting.IsNullOrWhiteSpace() ? "Description" : sorting)
            .Skip(skipCount).Take(maxResultCount).ToListAsync();

    /// <summary>
    /// A blank filter counts every standard. Otherwise only standards whose Description contains
    /// the filter are counted, and case sensitivity follows the database collation.
    /// </summary>
    public async Task<long> GetCountAsync(string filter) => await (await GetQueryableAsync())
        .WhereIf(!filter.IsNullOrWhiteSpace(), x => x.Description.Contains(filter)).LongCountAsync();
}

public class EfCoreEventTransferRepository(IDbContextProvider<EscDbContext> provider)
    : EfCoreRepository<EscDbContext, EventTransfer, Guid>(provider), IEventTransferRepository;

public class EfCoreEventPushItemRepository(IDbContextProvider<EscDbContext> provider)
    : EfCoreRepository<EscDbContext, EventPushItem, Guid>(provider), IEventPushItemRepository
{
    /// <summary>
    /// Overloads the base Guid-based FindAsync with an exact Name match, and gives null when
    /// nothing matches.
    /// </summary>
    public Task<EventPushItem> FindAsync(string name) => FirstOrDefaultAsync(x => x.Name == name);

    /// <summary>
    /// Orders by Name before paging, over the same filtered query that GetCountAsync counts.
    /// </summary>
    public async Task<List<EventPushItem>> GetListAsync(string filter, int skipCount, int maxResultCount) =>
        await (await QueryAsync(filter)).OrderBy(x => x.Name).Skip(skipCount).Take(maxResultCount).ToListAsync();

    public async Task<long> GetCountAsync(string filter) => await (await QueryAsync(filter)).LongCountAsync();

    /// <summary>
    /// One filter string is matched against three columns. For example, "order" keeps an item whose
    /// Api contains "order" even if its Name does not. The query is returned unexecuted so that
    /// callers can add ordering, paging or counting.
    /// </summary>
    private async Task<IQueryable<EventPushItem>> QueryAsync(string filter) => (await GetQueryableAsync())
        .WhereIf(!filter.IsNullOrWhiteSpace(), x => x.Name.Contains(filter) || x.Domain.Contains(filter) || x.Api.Contains(filter));
}

public class EfCoreEventPushRecordRepository(IDbContextProvider<EscDbContext> provider)
    : EfCoreRepository<EscDbContext, EventPushRecord, Guid>(provider), IEventPushRecordRepository
{
    /// <summary>
    /// True as soon as at least one push record references the given push item id.
    /// </summary>
    public Task<bool> UsedWithItemAsync(Guid pushItemId) => AnyAsync(x => x.PushItemId == pushItemId);

    /// <summary>
    /// Newest records come first, because the list is ordered by CreationTime descending before
    /// Skip/Take.
    /// </summary>
    public async Task<List<EventPushRecord>> GetListAsync(string eventCode, int skipCount, int maxResultCount) =>
        await (await QueryAsync(eventCode)).OrderByDescending(x => x.CreationTime).Skip(skipCount).Take(maxResultCount).ToListAsync();

    public async Task<long> GetCountAsync(string eventCode) => await (await QueryAsync(eventCode)).LongCountAsync();

    /// <summary>
    /// Matches the event code exactly rather than as a substring, unlike the other filters here. A
    /// blank code returns every record.
    /// </summary>
    private async Task<IQueryable<EventPushRecord>> QueryAsync(string eventCode) =>
        (await GetQueryableAsync()).WhereIf(!eventCode.IsNullOrWhiteSpace(), x => x.EventCode == eventCode);
}

public class EfCoreEventLabelRepository(IDbContextProvider<EscDbContext> provider)
    : EfCoreRepository<EscDbContext, EventLabel, Guid>(provider), IEventLabelRepository
{
    /// <summary>
    /// Not paged: it returns every label whose Text contains the filter, or all labels when the
    /// filter is blank, ordered by Text.
    /// </summary>
    public async Task<List<EventLabel>> FilterAsync(string filter) => await (await GetQueryableAsync())
        .WhereIf(!filter.IsNullOrWhiteSpace(), x => x.Text.Contains(filter)).OrderBy(x => x.Text).ToListAsync();
}

public class EfCoreEventItemSubscribeLabelRepository(IDbContextProvider<EscDbContext> provider)
    : EfCoreRepository<EscDbContext, EventItemSubscribeLabel, Guid>(provider), IEventItemSubscribeLabelRepository
{
    /// <summary>
    /// Returns all of the user's subscribed labels, unordered, through the base predicate overload.
    /// </summary>
    public Task<List<EventItemSubscribeLabel>> GetListAsync(Guid userId) => GetListAsync(x => x.UserId == userId);

    /// <summary>
    /// Ordered oldest first by CreationTime, so a page stays stable as new subscriptions are added
    /// at the end.
    /// </summary>
    public async Task<List<EventItemSubscribeLabel>> GetPagedListAsync(Guid userId, int skipCount, int maxResultCount) =>
        await (await GetQueryableAsync()).Where(x => x.UserId == userId).OrderBy(x => x.CreationTime)
            .Skip(skipCount).Take(maxResultCount).ToListAsync();

    /// <summary>
    /// Counts with the same UserId predicate as the paged list, so the total matches its pages.
    /// </summary>
    public async Task<long> GetCountAsync(Guid userId) => await (await GetQueryableAsync()).LongCountAsync(x => x.UserId == userId);
}

public class EfCoreEventItemTodoRepository(IDbContextProvider<EscDbContext> provider)
    : EfCoreRepository<EscDbContext, EventItemTodo, Guid>(provider), IEventItemTodoRepository;

public class EfCoreEventItemAuditRecordRepository(IDbContextProvider<EscDbContext> provider)
    : EfCoreRepository<EscDbContext, EventItemAuditRecord, Guid>(provider), IEventItemAuditRecordRepository;
