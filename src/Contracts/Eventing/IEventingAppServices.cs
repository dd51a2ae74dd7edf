/*
 * Service contracts for events: the main event service, an open service, a handler check, a
 * search, label subscriptions and event records. The main service addresses an event three ways.
 * Get, update, delete and label calls use the Guid id. Handling, completing, watching, browsing,
 * orders and copy-to use the code. Existence checks and one lookup use EventIdentifer. Callers
 * must hold the matching key.
 */
using Hd.Replying.Replies;
using Jalrizo.Esc.Eventing.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrizo.Esc.Eventing;

public interface IEventItemAppService : IApplicationService
{
    Task<EventItemDto> CreateAsync(CreateEventInput input);
    Task<EventItemDto> CreateFastAsync(CreateEventInput input);
    Task<EventItemDto> GetAsync(Guid id);
    Task<PagedResultDto<EventItemDto>> GetListAsync(GetEventItemsInput input);
    /// <summary>
    /// Takes the same filter as GetListAsync and returns only the total, as a long.
    /// </summary>
    Task<long> GetListCountAsync(GetEventItemsInput input);
    Task<EventItemDto> UpdateAsync(Guid id, EditEventItemInput input);
    Task DeleteAsync(Guid id);
    Task<EventItemDto> FindByCodeAsync(string eventCode);
    Task IgnoreAsync(IgnoreEventInput input);
    Task MergeEventAsync(MergeEventInput input);
    Task HandleEventAsync(HandleEventInput input);
    Task CompleteAsync(CompleteEventInput input);
    Task WatchingEventAsync(string code);
    Task UnWatchingEventAsync(string code);
    Task BrowsedEventAsync(string eventCode);
    Task<PagedResultDto<ReplyDto>> GetHandleRecordAsync(GetHandleRecordDto input);
    Task CreateOrderAsync(CreateOrderDto input);
    Task<IList<EventItemOrderDto>> UpdateOrderAsync(string code);
    /// <summary>
    /// The time argument may be omitted and then arrives as null.
    /// </summary>
    Task<EventItemDto> UpdateEventCountAsync(Guid eventId, Guid? tenantId, int count, DateTime? time = null);
    Task CopyToAsync(EventCopyToUserDto input);
    Task ConvertTodoAsync(EventItemConvertTodoDto input);
    Task<PagedResultDto<DeviceEventOutput>> GetEventsByDeviceAsync(GetEventItemsInput input);
    Task<PagedResultDto<DeviceEventItemDto>> GetDeviceListAsync(GetDeviceListRequestDto input);
    Task UpdateEventLabelsAsync(UpdateEventLabelsInput input);
    Task<bool> IsExistedAsync(string eventIdentifer);
    Task<EventItemDto> FindByIdentiferAsync(string eventIdentifer);
    Task<ListResultDto<EventItemAuditRecordDto>> GetAuditRecordListAsync(GetAuditRecordsRequestDto input);
}

public interface IEscOpenAppService : IApplicationService
{
    Task<EventItemDto> CreateAsync(OpenCreateEventDto input);
    Task CreateEventHandleRecordAsync(CreateEventHandleRecordDto input);
    Task<EventItemDto> CreateOrUpdateAsync(OpenCreateEventDto input);
    Task<EventItemDto> UpdateAsync(OpenUpdateEventDto input);
}

public interface IEventItemCheckingAppService : IApplicationService
{
    /// <summary>
    /// Takes both the user and the event by id, so any user can be checked, not just the caller.
    /// </summary>
    Task<bool> IsHandlerOfEventAsync(Guid userId, Guid eventId);
}

public interface IEventItemSearchingAppService : IApplicationService
{
    Task<PagedResultDto<EventItemDto>> GetListAsync(EventItemListRequestDto input);
}

public interface IEventItemSubscribeAppService : IApplicationService
{
    /// <summary>
    /// Takes only the label name; the result's UserId is not supplied by the caller.
    /// </summary>
    Task<EventItemSubscribeLabelDto> CreateAsync(string labelName);
    Task DeleteAsync(Guid id);
    Task<EventItemSubscribeLabelDto> UpdateAsync(Guid id, string labelName);
    Task<PagedResultDto<EventItemSubscribeLabelDto>> GetListAsync(GetSubscribeInput input);
}

public interface IEventRecordAppService : IApplicationService
{
    Task CreateEventRecordAsync(CreateEventRecordDto input);
}
