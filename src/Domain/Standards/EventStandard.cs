/*
 * Stores event standards, each a description with an integer TimeLimit and an optional tenant. Its
 * manager saves immediately on create, update and delete.
 */
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Jalrizo.Esc.Standards;

public class EventStandard : Entity<Guid>, IMultiTenant
{
    public string Description { get; set; }
    public int TimeLimit { get; set; }
    /// <summary>
    /// Get-only, so the tenant is fixed by the constructor.
    /// </summary>
    public Guid? TenantId { get; }

    protected EventStandard()
    {
    }

    public EventStandard(Guid id, string description, int timeLimit, Guid? tenantId = null) : base(id)
    {
        Description = description;
        TimeLimit = timeLimit;
        TenantId = tenantId;
    }
}

public interface IEventStandardRepository : IRepository<EventStandard, Guid>
{
    /// <summary>
    /// Takes maxResultCount before skipCount.
    /// </summary>
    Task<List<EventStandard>> GetListAsync(string sorting, int maxResultCount, int skipCount);
    Task<long> GetCountAsync(string filter);
}

public interface IEventStandardManager
{
    Task<EventStandard> CreateAsync(EventStandard entity);
    Task<EventStandard> UpdateAsync(EventStandard entity);
    Task DeleteAsync(Guid id);
}

public class EventStandardManager(IEventStandardRepository repository) : IEventStandardManager, ITransientDependency
{
    public Task<EventStandard> CreateAsync(EventStandard entity) => repository.InsertAsync(entity, true);
    public Task<EventStandard> UpdateAsync(EventStandard entity) => repository.UpdateAsync(entity, true);
    public Task DeleteAsync(Guid id) => repository.DeleteAsync(id, true);
}
