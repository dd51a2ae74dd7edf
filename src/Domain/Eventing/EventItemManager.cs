/*
 * Domain operations on event items, sitting between callers and IEventItemRepository: creating
 * with a generated code, replacing label and attachment sets, ignoring, merging children under a
 * parent, recording orders and linking organization units. Lookups by code go through
 * GetByCodeAsync, which throws when nothing matches, so the write operations stop early on unknown
 * codes. Label and attachment updates load the collection first and change the entity without
 * saving it, so the caller must persist it.
 */
using Jalrizo.Esc.Labels;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;

namespace Jalrizo.Esc.Eventing;

public interface IEventCodeGenerator
{
    string Create(EventItem item, int currentOrder = 0);
}

public interface IRealTagEventItemUpdateHandler
{
    Task UpdateAsync(Guid id);
}

public interface IEventItemManager
{
    Task<EventItem> CreateAsync(EventItem entity);
    Task<EventItem> UpdateAsync(EventItem entity);
    Task SetLabelsAsync(EventItem entity, string[] labels);
    Task SetAttachmentsAsync(EventItem entity, string[] fileTokens);
    Task IgnoreAsync(EventItem entity);
    Task MergeAsync(List<Guid> children, Guid parentId);
    Task CreateOrderAsync(string eventCode, string orderCode, string orderTitle);
    Task<EventItem> FindAsync(string code);
    Task<EventItem> FindByIdAsync(Guid id, bool includeDetails = false);
    Task<EventItem> GetByCodeAsync(string code);
    Task<List<EventItem>> FindByTitleAsync(string title, DateTime since);
    Task LinkOrganizationUnitsAsync(string code, List<Guid> organizationUnitIds);
}

public class EventItemManager(IEventItemRepository repository, IEventCodeGenerator codeGenerator, IEventLabelManager labelManager)
    : IEventItemManager, ITransientDependency
{
    public async Task<EventItem> CreateAsync(EventItem entity)
    {
        // The code is assigned before the insert. Only the item is passed, so currentOrder keeps
        // its default of 0.
        entity.Code = codeGenerator.Create(entity);
        return await repository.InsertAsync(entity);
    }

    public Task<EventItem> UpdateAsync(EventItem entity) => repository.UpdateAsync(entity);

    /// <summary>
    /// labels must not be null; blank entries are skipped and duplicate texts collapsed. Example:
    /// the item has A and B, and the input is ["B", " ", "C", "C"]. That gives wanted B and C, so
    /// A's link is removed and B and C are handed to AddLabel.
    /// </summary>
    public async Task SetLabelsAsync(EventItem entity, string[] labels)
    {
        await repository.EnsureCollectionLoadedAsync(entity, x => x.Labels);
        var wanted = new List<EventLabel>();
        foreach (var text in labels.Where(x => !x.IsNullOrWhiteSpace()).Distinct())
        {
            // A missing label text is created and saved immediately, even if the item itself is
            // never saved.
            wanted.Add(await labelManager.CreateIfNotExistAsync(text));
        }
        entity.Labels.RemoveAll(x => wanted.All(l => l.Id != x.LabelId));
        wanted.ForEach(entity.AddLabel);
    }

    public async Task SetAttachmentsAsync(EventItem entity, string[] fileTokens)
    {
        await repository.EnsureCollectionLoadedAsync(entity, x => x.Attachments);
        // Existing attachments whose token is not in the new list are dropped before the new
        // tokens are added.
        entity.Attachments.RemoveAll(x => !fileTokens.Contains(x.FileToken));
        foreach (var token in fileTokens.Where(x => !x.IsNullOrWhiteSpace()))
        {
            entity.AddAttachment(token);
        }
    }

    public async Task IgnoreAsync(EventItem entity)
    {
        entity.SetStatus(EventStatus.Ignore);
        // The true argument saves at once rather than waiting for the unit of work.
        await repository.UpdateAsync(entity, true);
    }

    public async Task MergeAsync(List<Guid> children, Guid parentId)
    {
        // GetAsync loads details by default, which brings in the parent's Merges so the duplicate
        // check below sees existing links. It throws if the parent is missing.
        var parent = await repository.GetAsync(parentId);
        // The parent's own id and repeated ids are skipped, so an item is never merged into
        // itself.
        foreach (var id in children.Where(x => x != parentId).Distinct())
        {
            var child = await repository.GetAsync(id, false);
            child.SetStatus(EventStatus.Merged);
            // A child is marked Merged even when its link already exists; only the link row is
            // kept from being added twice.
            if (parent.Merges.All(x => x.ChildId != id)) parent.Merges.Add(new EventItemMerge(parentId, child));
        }
        // Only the parent is passed to UpdateAsync; the children's status changes are on entities
        // fetched through the same repository.
        await repository.UpdateAsync(parent);
    }

    public async Task CreateOrderAsync(string eventCode, string orderCode, string orderTitle)
    {
        var entity = await GetByCodeAsync(eventCode);
        entity.UpdateOrderStatus(orderCode, orderTitle, null);
        await repository.UpdateAsync(entity);
    }

    public Task<EventItem> FindAsync(string code) => repository.FindAsync(code);

    public Task<EventItem> FindByIdAsync(Guid id, bool includeDetails = false) => repository.FindByIdAsync(id, includeDetails);

    /// <summary>
    /// The repository lookup includes details by default. Throws EntityNotFoundException carrying
    /// the code when no item matches.
    /// </summary>
    public async Task<EventItem> GetByCodeAsync(string code) =>
        await repository.FindAsync(code) ?? throw new EntityNotFoundException(typeof(EventItem), code);

    /// <summary>
    /// Exact title match, with OccurTime on or after since.
    /// </summary>
    public Task<List<EventItem>> FindByTitleAsync(string title, DateTime since) =>
        repository.GetListAsync(x => x.Title == title && x.OccurTime >= since);

    public async Task LinkOrganizationUnitsAsync(string code, List<Guid> organizationUnitIds)
    {
        var entity = await GetByCodeAsync(code);
        organizationUnitIds.ForEach(entity.LinkOrganizationUnit);
        await repository.UpdateAsync(entity);
    }
}
