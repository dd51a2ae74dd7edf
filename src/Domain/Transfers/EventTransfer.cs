/*
 * Records that an event, named by its code, was moved from one organization unit to another, with
 * a manager that only inserts such records.
 */
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Jalrizo.Esc.Transfers;

public class EventTransfer : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public string EventCode { get; private set; }
    public Guid FromOrganizationUnitId { get; private set; }
    public Guid ToOrganizationUnitId { get; private set; }
    public Guid? TenantId { get; private set; }

    protected EventTransfer()
    {
    }

    public EventTransfer(Guid id, string eventCode, Guid fromOrganizationUnitId, Guid toOrganizationUnitId, Guid? tenantId) : base(id)
    {
        EventCode = eventCode;
        FromOrganizationUnitId = fromOrganizationUnitId;
        ToOrganizationUnitId = toOrganizationUnitId;
        TenantId = tenantId;
    }
}

public interface IEventTransferRepository : IRepository<EventTransfer, Guid>;

public interface IEventTransferManager
{
    Task<EventTransfer> CreateAsync(EventTransfer entity);
}

public class EventTransferManager(IEventTransferRepository repository) : IEventTransferManager, ITransientDependency
{
    /// <summary>
    /// Unlike the other managers, this insert is not saved immediately; the row is written when the
    /// unit of work saves.
    /// </summary>
    public Task<EventTransfer> CreateAsync(EventTransfer entity) => repository.InsertAsync(entity);
}
