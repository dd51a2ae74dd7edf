/*
 * Moves an event item to another organization unit and records that move. TransferInternalAsync
 * loads the item and checks its status, then rewrites the responsible unit and any contact fields
 * that were supplied. It saves the item, writes an EventTransfer row through CreateAsync and adds
 * a flow event record. It then commits, re-reads the item and publishes it on the distributed
 * event bus. The read, list, update and delete members of the contract throw
 * NotSupportedException.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Jalrizo.Esc.Eventing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using AutoMapper;
using Hd.AbpExtensions.ErrorCodes;
using Hd.AbpExtensions.Enums;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.AutoMapper;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Jalrizo.Esc.Eventing.ETOs;

using Volo.Abp.Users;
using Volo.Abp.Uow;

using DataPipeline.Application.Contracts.OrgaizationUnits;
using Volo.Abp.Guids;

namespace Jalrizo.Esc.Transfers;

[Authorize]
public class EventTransferAppService : EscAppService,
    IEventTransferAppService
{
    private readonly IEventTransferManager _eventTransferManager;
    private readonly IEventItemManager _eventItemManager;
    private readonly IEventRecordAppService _eventRecordAppService;
    private readonly IDistributedEventBus _distributedEventBus;
    private readonly IHdOrganizationUnitLookupAppService _hdOrganizationUnitLookupAppService;

    protected IEventTransferRepository Repository { get; set; }

    public EventTransferAppService(IEventRecordAppService eventRecordAppService,
        IEventTransferManager eventTransferManager,
        IEventItemManager eventItemManager,
        IEventTransferRepository eventTransferRepository,
        IDistributedEventBus distributedEventBus,
        IHdOrganizationUnitLookupAppService hdOrganizationUnitLookupAppService)
    {
        _eventRecordAppService = eventRecordAppService;
        _eventTransferManager = eventTransferManager;
        _eventItemManager = eventItemManager;
        Repository = eventTransferRepository;
        _distributedEventBus = distributedEventBus;
        _hdOrganizationUnitLookupAppService = hdOrganizationUnitLookupAppService;
    }
    
    [Authorize("Esc.EventItem.Handle")]
    [UnitOfWork]
    public async Task<EventItemDto> TransferInternalAsync(EventTransferInput input)
    {
        var eventItem = await _eventItemManager.FindByIdAsync(input.EventItemId, true);
        if (eventItem == null)
        {
            throw new UserFriendlyException(L["Error:EventNotExist"]);
        }
        // Only Untreated or Processing items may be transferred; any other status is rejected.
        if (eventItem.Status != EventStatus.Untreated && eventItem.Status != EventStatus.Processing)
        {
            throw new JalrizoUserFriendlyException(ErrorDescriber.NotAllowedOperate);
        }

        // Built before DutyOrganizationUnitId is overwritten, so FromOrganizationUnitId keeps the
        // previous unit.
        var eventTransferInput = new EventTransferDto
        {
            EventCode = eventItem.Code,
            FromOrganizationUnitId = eventItem.DutyOrganizationUnitId,
            ToOrganizationUnitId = input.OrganizationUnitId,
            TenantId = CurrentTenant.Id
        };
        eventItem.DutyOrganizationUnitId = input.OrganizationUnitId;
        // Blank or whitespace-only inputs keep the stored value; for example, a Title of "  "
        // leaves the title unchanged.
        eventItem.Title = !input.Title.IsNullOrWhiteSpace() ? input.Title : eventItem.Title;
        eventItem.Contacts = !input.Contacts.IsNullOrWhiteSpace() ? input.Contacts : eventItem.Contacts;
        eventItem.LinkMan = !input.LinkMan.IsNullOrWhiteSpace() ? input.LinkMan : eventItem.LinkMan;
        // ContactType is nullable and is applied only when supplied.
        if (input.ContactType != null)
        {
            eventItem.ContactType = (ContactType)input.ContactType;
        }

        // Uses local server time, and the status becomes Processing even when the item was
        // Untreated.
        eventItem.TransferTime = DateTime.Now;
        eventItem.SetStatus(EventStatus.Processing);
        eventItem.Description = !input.Description.IsNullOrWhiteSpace() ? input.Description : eventItem.Description;
        await _eventItemManager.UpdateAsync(eventItem);
        // Labels are applied after the item update, from the labels given in the input.
        await _eventItemManager.SetLabelsAsync(eventItem, input.Labels.ToArray());
        // Writes the transfer record inside the same unit of work as the item changes.
        await CreateAsync(eventTransferInput);

        //// 处理事件记录
        var items = (await _hdOrganizationUnitLookupAppService.GetListAllAsync()).Items;
        // The unit's name is used for the record message; when no unit matches, the message falls
        // back to the unit's Id as text.
        var targetOrg = items.FirstOrDefault(x => x.Id == eventItem.DutyOrganizationUnitId);
        await _eventRecordAppService.CreateEventRecordAsync(new CreateEventRecordDto
        {
            EventCode = eventItem.Code,
            Content = "",
            SysDesc = $"【{CurrentUser.UserName}】将事件流转到【{targetOrg?.DisplayName ?? eventItem.DutyOrganizationUnitId.ToString()}】!",
            MessageType = EventRecordMessageType.Flow,
            UserId = CurrentUser.GetId()
        });
        // Flushes pending changes so that the re-read below and the published message reflect the
        // transfer.
        await CurrentUnitOfWork.SaveChangesAsync();

        var newEvent = await _eventItemManager.FindByIdAsync(eventItem.Id, true);
        var dto = EventItemHelper.MapToDto(newEvent);
        // The responsible unit and file tokens are set explicitly on the DTO; the tokens come from
        // the attachments of the item loaded at the start.
        dto.DutyOrganizationUnitId = input.OrganizationUnitId;
        dto.FileTokens = eventItem.Attachments.Select(x => x.FileToken).ToList();
        var eto = ObjectMapper.Map<EventItemDto, EventItemEto>(dto);
        // Subscribers receive the state after the transfer, not the state before it.
        await _distributedEventBus.PublishAsync(eto);

        return dto;
    }

    /// <summary>
    /// 创建内部流转记录
    /// </summary>
    public async Task<EventTransferDto> CreateAsync(EventTransferDto input)
    {
        // A new Id is generated on each call, but the input is returned unchanged, without that
        // Id.
        var entity = new EventTransfer(GuidGenerator.Create(),
            input.EventCode,
            input.FromOrganizationUnitId,
            input.ToOrganizationUnitId,
            CurrentTenant.Id);
        await _eventTransferManager.CreateAsync(entity);
        return input;
    }

    /// <summary>
    /// Not supported; this service only creates transfer records.
    /// </summary>
    public Task<EventTransferDto> GetAsync(Guid id)
    {
        throw new NotSupportedException();
    }

    public Task<PagedResultDto<EventTransferDto>> GetListAsync(PagedAndSortedResultRequestDto input)
    {
        throw new NotSupportedException();
    }

    public Task<EventTransferDto> UpdateAsync(Guid id, EventTransferDto input)
    {
        throw new NotSupportedException();
    }

    public Task DeleteAsync(Guid id)
    {
        throw new NotSupportedException();
    }
}
