/*
 * Tenant-scoped labels identified by their text, and a manager that looks them up or creates them.
 * Both manager methods compare text exactly and put the current tenant's id into the query
 * explicitly.
 */
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;

namespace Jalrizo.Esc.Labels;

public class EventLabel : AggregateRoot<Guid>, IMultiTenant
{
    public string Text { get; private set; }
    public Guid? TenantId { get; private set; }

    protected EventLabel()
    {
    }

    public EventLabel(Guid id, string text, Guid? tenantId) : base(id)
    {
        Text = text;
        TenantId = tenantId;
    }
}

public interface IEventLabelRepository : IRepository<EventLabel, Guid>
{
    Task<List<EventLabel>> FilterAsync(string filter);
}

public interface IEventLabelManager
{
    Task<List<EventLabel>> GetListByNamesAsync(string[] names);
    Task<EventLabel> CreateIfNotExistAsync(string text);
}

public class EventLabelManager(IEventLabelRepository repository, IGuidGenerator guidGenerator, ICurrentTenant currentTenant)
    : IEventLabelManager, ITransientDependency
{
    public async Task<List<EventLabel>> GetListByNamesAsync(string[] names)
    {
        var tenantId = currentTenant.Id;
        // A null or empty names array returns an empty list without querying.
        return names == null || names.Length == 0 ? [] : await repository.GetListAsync(x => x.TenantId == tenantId && names.Contains(x.Text));
    }

    public async Task<EventLabel> CreateIfNotExistAsync(string text)
    {
        var tenantId = currentTenant.Id;
        // Find-or-create: an existing label with the same text is returned. Otherwise a new one is
        // inserted and saved immediately.
        return await repository.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Text == text)
               ?? await repository.InsertAsync(new EventLabel(guidGenerator.Create(), text, tenantId), true);
    }
}
