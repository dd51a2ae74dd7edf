/*
 * Contracts for push targets and push records. A push item names an endpoint by Domain, Api and
 * ApiKey and carries an Enabled flag. A push record ties an event code to one push item. Items are
 * found by id or name, and records are listed by event code.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrizo.Esc.Push;

public interface IEventPushItemAppService : IApplicationService
{
    Task<EventPushItemDto> CreateAsync(CreateEventPushItemDto input);
    Task DeleteAsync(Guid id);
    Task<EventPushItemDto> GetAsync(Guid id);
    Task<PagedResultDto<EventPushItemDto>> GetListAsync(GetEventPushItemInput input);
    Task<EventPushItemDto> UpdateAsync(Guid id, UpdateEventPushItemDto input);
    Task<EventPushItemDto> FindByNameAsync(string name);
}

public interface IEventPushRecordAppService : IApplicationService
{
    Task<EventPushRecordDto> CreateAsync(CreateEventPushRecordDto input);
    Task<PagedResultDto<EventPushRecordDto>> GetListAsync(GetEventPushRecordInput input);
}

public class EventPushItemDto : EntityDto<Guid>
{
    public string Name { get; set; }
    public string Domain { get; set; }
    public string Api { get; set; }
    public string ApiKey { get; set; }
    public bool Enabled { get; set; }
}

/// <summary>
/// Has no Enabled field, so the enabled state can only be set through UpdateEventPushItemDto.
/// </summary>
public class CreateEventPushItemDto
{
    public string Name { get; set; }
    public string Domain { get; set; }
    public string Api { get; set; }
    public string ApiKey { get; set; }
}

public class UpdateEventPushItemDto : CreateEventPushItemDto
{
    public bool Enabled { get; set; }
}

public class GetEventPushItemInput : PagedResultRequestDto
{
    public string Filter { get; set; }
}

public class EventPushRecordDto : CreationAuditedEntityDto<Guid>
{
    public string EventCode { get; set; }
    public Guid PushItemId { get; set; }
    public Guid DutyOrganizationUnitId { get; set; }
}

/// <summary>
/// Callers give only the event code and push item. DutyOrganizationUnitId and the creation fields
/// in the result are not taken from this input.
/// </summary>
public class CreateEventPushRecordDto
{
    public string EventCode { get; set; }
    public Guid PushItemId { get; set; }
}

public class GetEventPushRecordInput : PagedResultRequestDto
{
    public string EventCode { get; set; }
}
