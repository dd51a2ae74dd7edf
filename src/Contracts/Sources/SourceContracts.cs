/*
 * Contracts for event sources. Each source has a display name, domain, dispatch organization unit,
 * enabled and online flags, and a key. The key appears only on EventSourceDto, which the list call
 * returns. The lookup service finds a source by key or a token by name.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrizo.Esc.Sources;

public interface IEventSourceAppService : IApplicationService
{
    Task<EventSourceDto> CreateAsync(CreateEventSourceInput input);
    Task DeleteAsync(Guid id);
    Task<EventSourceDto> GetAsync(Guid id);
    Task<List<EventSourceDto>> GetListAsync();
    /// <summary>
    /// Addresses the source by its key rather than its id.
    /// </summary>
    Task OnlineAsync(string key);
    Task SetEnableAsync(SetEventSourceEnableInput input);
    Task<EventSourceDto> UpdateAsync(UpdateEventSourceInput input);
}

public interface IEventSourceLookupAppService : IApplicationService
{
    Task<string> GetTokenByNameAsync(string name);
    Task<EventSourceDto> GetWithKeyAsync(string key);
}

public class EventSourceListDto : EntityDto<Guid>
{
    public string Display { get; set; }
    public string Domain { get; set; }
    public bool Enabled { get; set; }
    public bool Online { get; set; }
    public Guid DispatchOrganizationUnitId { get; set; }
    public string DispatchOrganizationUnitDisplay { get; set; }
}

public class EventSourceDto : EventSourceListDto
{
    public string Key { get; set; }
}

/// <summary>
/// Carries no Enabled or Key; enabling goes through SetEnableAsync.
/// </summary>
public class CreateEventSourceInput
{
    public string Display { get; set; }
    public string Domain { get; set; }
    public Guid DispatchOrganizationUnitId { get; set; }
}

public class UpdateEventSourceInput : CreateEventSourceInput
{
    /// <summary>
    /// UpdateAsync reads the target id from the input, not from a separate parameter.
    /// </summary>
    public Guid Id { get; set; }
}

public class SetEventSourceEnableInput
{
    public Guid Id { get; set; }
    public bool Enabled { get; set; }
}
