/*
 * Contracts for moving events between organization units. TransferInternalAsync takes an event id,
 * the target unit and new details, and returns the event. The other calls manage transfer entries
 * that name an event by code with its from and to units.
 */
using Hd.AbpExtensions.Enums;
using Jalrizo.Esc.Eventing;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrizo.Esc.Transfers;

public interface IEventTransferAppService : IApplicationService
{
    Task<EventItemDto> TransferInternalAsync(EventTransferInput input);
    Task<EventTransferDto> CreateAsync(EventTransferDto input);
    Task<EventTransferDto> GetAsync(Guid id);
    Task<PagedResultDto<EventTransferDto>> GetListAsync(PagedAndSortedResultRequestDto input);
    Task<EventTransferDto> UpdateAsync(Guid id, EventTransferDto input);
    Task DeleteAsync(Guid id);
}

public class EventTransferDto
{
    public string EventCode { get; set; }
    public Guid FromOrganizationUnitId { get; set; }
    public Guid ToOrganizationUnitId { get; set; }
    public Guid? TenantId { get; set; }
}

public class EventTransferInput
{
    public Guid EventItemId { get; set; }
    public Guid OrganizationUnitId { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string Contacts { get; set; }
    public string LinkMan { get; set; }
    /// <summary>
    /// Nullable here, unlike in CreateEventInput, so a transfer can leave the contact type unset.
    /// </summary>
    public ContactType? ContactType { get; set; }
    public List<string> Labels { get; set; } = [];
}
