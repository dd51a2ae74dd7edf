/*
 * Contracts for event standards, each a description with an integer time limit. The service offers
 * create, read, update and delete by id, plus a bulk import of a list.
 */
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrizo.Esc.Standards;

public interface IEventStandardAppService : IApplicationService
{
    Task<EventStandardDto> CreateAsync(EventStandardDto input);
    Task DeleteAsync(Guid id);
    Task<EventStandardDto> GetAsync(Guid id);
    Task<PagedResultDto<EventStandardDto>> GetListAsync(PagedAndSortedResultRequestDto input);
    Task<ImportEventStandardOutput> ImportAsync(ImportEventStandardInput input);
    Task<EventStandardDto> UpdateAsync(Guid id, EventStandardDto input);
}

public class EventStandardDto : EntityDto<Guid>
{
    public string Description { get; set; }
    public int TimeLimit { get; set; }
}

public class ImportEventStandardInput
{
    public List<EventStandardDto> Items { get; set; } = [];
}

public class ImportEventStandardOutput
{
    /// <summary>
    /// The property is expression-bodied, so each read builds a fresh output with Succeeded true. A
    /// plain new output has Succeeded false.
    /// </summary>
    public static ImportEventStandardOutput Success => new() { Succeeded = true };
    public bool Succeeded { get; set; }
}
