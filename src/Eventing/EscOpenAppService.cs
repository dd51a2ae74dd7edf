/*
 * Appends a handling record to an existing event and then either closes the event or marks it as
 * processing. CreateEventHandleRecordAsync looks the event up, writes the record through
 * CreateRecordAsync to the event record service, and then changes and saves the event in one unit
 * of work. The other create and update entry points only throw NotImplementedException.
 */
using Microsoft.Extensions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace Jalrizo.Esc.Eventing;


/// <summary>
/// With isEnabled false, ABP does not expose this service as a remote HTTP endpoint. Authorize
/// still requires an authenticated caller for direct use.
/// </summary>
[RemoteService(isEnabled: false)]
[Authorize]
public class EscOpenAppService : 
    EscAppService,
    IEscOpenAppService
{
    private readonly IEventItemRepository _eventItemRepository;
    private readonly IEventRecordAppService _eventRecordAppService;
    private readonly IEventItemCloseService _eventItemCloseService;

    public EscOpenAppService(IEventItemRepository eventItemRepository, IEventRecordAppService eventRecordAppService, IEventItemCloseService eventItemCloseService)
    {
        _eventItemRepository = eventItemRepository;
        _eventRecordAppService = eventRecordAppService;
        _eventItemCloseService = eventItemCloseService;

    }

    [Obsolete("不要调用")]
    public Task<EventItemDto> CreateAsync(OpenCreateEventDto input)
    {
        throw new NotImplementedException();
    }

    [UnitOfWork]
    public async Task CreateEventHandleRecordAsync(CreateEventHandleRecordDto input)
    {
        // The event is found by its Id. If none exists, the method returns without error, and no
        // record is written and no status changes.
        var eventItem = await _eventItemRepository.FindAsync(input.EventId);
        if (eventItem == null)
        {
            return;
        }

        // The system description names the acting user and the event code. It is stored beside the
        // user's free-text remark.
        var eventHandle = $"【{input.UserName}】对事件【`{eventItem.Code}`】添加处理记录！";
        // RemarkImages is a comma-separated string, and empty pieces are dropped, so
        // "a.png,,b.png" gives ["a.png","b.png"]. A null value passes files as null. The record is
        // tied to the event's Id as a string.
        await CreateRecordAsync(eventItem.Code, eventHandle, input.Remark, input.UserId,
            files: input.RemarkImages?.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList(),entityId:eventItem.Id.ToString());
        // A completed handling hands closing to the close service. Any other handling only moves
        // the status to Processing.
        if (input.IsCompleted)
        {
            await _eventItemCloseService.CloseAsync(eventItem, input.UserId);
        }
        else
        {
            eventItem.SetStatus(EventStatus.Processing);
        }
        // autoSave true flushes the status change to the database before the unit of work ends.
        await _eventItemRepository.UpdateAsync(eventItem, true);
    }

    [Obsolete("不要调用")]
    public Task<EventItemDto> CreateOrUpdateAsync(OpenCreateEventDto input)
    {
        throw new NotImplementedException();
    }

    [Obsolete("不要调用")]
    public Task<EventItemDto> UpdateAsync(OpenUpdateEventDto input)
    {
        
        throw new NotImplementedException();
    }

    /// <summary>
    /// The system description and remark go into one CreateEventRecordDto. messageType defaults to
    /// System, and entityId defaults to an empty string.
    /// </summary>
    private async Task CreateRecordAsync(string code,
        string sysDesc,
        string remark,
        Guid userId,
        EventRecordMessageType messageType = EventRecordMessageType.System,
        string entityId = "",
        List<string> files = null)
    {

        await _eventRecordAppService.CreateEventRecordAsync(new CreateEventRecordDto()
        {
            EventCode = code,
            Content = remark,
            SysDesc = sysDesc,
            UserId = userId,
            MessageType = messageType,
            Files = files,
            EntityId = entityId
        });
    }
}
