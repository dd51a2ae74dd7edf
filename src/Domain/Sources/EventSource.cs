/*
 * Event sources: a tenant-owned record with a display name, a domain, a key set through SetKey,
 * enabled and online flags, and a dispatch organization unit. EventSourceManager wraps repository
 * writes that save immediately, plus lookups by id or key. GetFastCreateSourceAsync first runs the
 * seeder for the current tenant so the fast-create source exists, then reads it back by its
 * display name.
 */
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;

namespace Jalrizo.Esc.Sources;

public class EventSource : AuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public string Display { get; set; }
    public string Domain { get; set; }
    public string Key { get; private set; }
    public bool Enabled { get; set; }
    public bool Online { get; set; }
    public Guid DispatchOrganizationUnitId { get; set; }

    protected EventSource()
    {
    }

    public EventSource(Guid id, Guid? tenantId) : base(id) => TenantId = tenantId;

    /// <summary>
    /// Returns the same instance so the call can be chained after an object initializer, as the
    /// seeder does.
    /// </summary>
    public EventSource SetKey(string key)
    {
        Key = key;
        return this;
    }
}

public interface IEventSourceRepository : IRepository<EventSource, Guid>
{
    Task<List<EventSource>> GetListAsync(string sorting);
    Task<EventSource> FindByDisplayAsync(string display);
    Task<List<EventSource>> GetOnlinesAsync();
}

public interface IEventSourceManager
{
    Task<EventSource> CreateAsync(EventSource entity);
    Task<EventSource> UpdateAsync(EventSource entity);
    Task DeleteAsync(Guid id);
    Task<EventSource> FindByIdAsync(Guid id);
    Task<EventSource> FindByKeyAsync(string key);
    Task<EventSource> GetFastCreateSourceAsync();
}

public interface IEventSourceDataSeeder
{
    Task SeedAsync(Guid? tenantId);
}

public class EventSourceManager(IEventSourceRepository repository, IEventSourceDataSeeder seeder, ICurrentTenant currentTenant)
    : IEventSourceManager, ITransientDependency
{
    public Task<EventSource> CreateAsync(EventSource entity) => repository.InsertAsync(entity, true);
    public Task<EventSource> UpdateAsync(EventSource entity) => repository.UpdateAsync(entity, true);
    public Task DeleteAsync(Guid id) => repository.DeleteAsync(id, true);
    public Task<EventSource> FindByIdAsync(Guid id) => repository.FindAsync(id);

    /// <summary>
    /// A null or empty key returns null without querying. Otherwise the first source with that key
    /// is returned; the key is indexed but not unique.
    /// </summary>
    public async Task<EventSource> FindByKeyAsync(string key) =>
        key.IsNullOrEmpty() ? null : await repository.FirstOrDefaultAsync(x => x.Key == key);

    public async Task<EventSource> GetFastCreateSourceAsync()
    {
        var tenantId = currentTenant.Id;
        await seeder.SeedAsync(tenantId);
        // The tenant check is explicit in the query, matching the seeder's own check.
        return await repository.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Display == EventSourceDataSeeder.FastCreateDisplay);
    }
}

public class EventSourceDataSeeder(IEventSourceRepository repository, IGuidGenerator guidGenerator)
    : IEventSourceDataSeeder, ITransientDependency
{
    public const string FastCreateDisplay = "快速创建";

    public async Task SeedAsync(Guid? tenantId)
    {
        // Seeding is skipped when the tenant already has a source with this display name, so calls
        // after the first insert nothing.
        if (!await repository.AnyAsync(x => x.TenantId == tenantId && x.Display == FastCreateDisplay))
        {
            // The new source gets an empty domain and is enabled. Its key is a fresh Guid
            // formatted as 32 hex digits without hyphens.
            await repository.InsertAsync(new EventSource(guidGenerator.Create(), tenantId)
            {
                Display = FastCreateDisplay,
                Domain = "",
                Enabled = true
            }.SetKey(guidGenerator.Create().ToString("N")), true);
        }
    }
}
