/*
 * Creates and lists push records tied to events identified by code. CreateAsync checks that the
 * event exists and copies its duty organization unit and the current tenant into the new record.
 * GetListAsync returns one page together with a total count for the same event code.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper.Internal;
using Hd.AbpExtensions.ErrorCodes;
using Jalrizo.Esc.Eventing;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Uow;

namespace Jalrizo.Esc.Push;

[Authorize]
public class EventPushRecordAppService : EscAppService,IEventPushRecordAppService
{
    private readonly IEventItemRepository _eventItemRepository;
    protected IEventPushRecordRepository Repository { get; set; }

    public EventPushRecordAppService(
        IEventPushRecordRepository eventPushRecordRepository, 
        IEventItemRepository eventItemRepository)
    {
        Repository = eventPushRecordRepository;
        _eventItemRepository = eventItemRepository;
    }

    [UnitOfWork]
    public async Task<EventPushRecordDto> CreateAsync(CreateEventPushRecordDto input)
    {
        // The event is looked up by code, not by Id. A missing event raises a user-friendly error,
        // so no orphan push record is stored.
        var eventItem = await _eventItemRepository.FindAsync(input.EventCode);
        if (eventItem == null)
        {
            throw new JalrizoUserFriendlyException(ErrorDescriber.EventNotExist);
        }

        // The new record stores the event's duty organization unit and the current tenant Id.
        // CurrentTenant.Id is null when no tenant is active.
        var entity = new EventPushRecord(GuidGenerator.Create(),
            input.EventCode,input.PushItemId,eventItem.DutyOrganizationUnitId,CurrentTenant.Id);
        // Saving immediately makes the stored entity available for mapping to the returned DTO.
        await Repository.InsertAsync(entity, true);
        return ObjectMapper.Map<EventPushRecord, EventPushRecordDto>(entity);
    }

    public async Task<PagedResultDto<EventPushRecordDto>> GetListAsync(GetEventPushRecordInput input)
    {
        // The page and the count use the same event code filter, so TotalCount matches the
        // filtered set. For example, 25 matches with SkipCount 20 and MaxResultCount 10 return 5
        // items and a count of 25.
        var list = await Repository.GetListAsync(
            eventCode:input.EventCode,
            skipCount: input.SkipCount,
            maxResultCount:input.MaxResultCount);
        var count = await Repository.GetCountAsync(input.EventCode);
        return new PagedResultDto<EventPushRecordDto>(count,
        list.Select(x => { return ObjectMapper.Map<EventPushRecord, EventPushRecordDto>(x); }).ToList());


    }
}
