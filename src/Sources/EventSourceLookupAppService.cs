/*
 * Lookup service for event sources: GetTokenByNameAsync returns a channel's key by its display
 * name, and GetWithKeyAsync returns the full DTO for a key. The name lookup reads the repository
 * and needs only an authenticated user, while the key lookup goes through the manager and carries
 * no authorization attribute.
 */
using System;
using System.Linq.Expressions;
using Jalrizo.Esc.Eventing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using AutoMapper;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Guids;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;
using Volo.Abp.Uow;

namespace Jalrizo.Esc.Sources;

public class EventSourceLookupAppService : EscAppService, IEventSourceLookupAppService
{
    private readonly IEventSourceManager _eventSourceManager;
    private readonly IEventSourceRepository _eventSourceRepository;

    public EventSourceLookupAppService(IEventSourceManager eventSourceManager, IEventSourceRepository eventSourceRepository)
    {
        _eventSourceManager = eventSourceManager;
        _eventSourceRepository = eventSourceRepository;
    }

    [Authorize]
    public async Task<string> GetTokenByNameAsync(string name)
    {
        var entity = await _eventSourceRepository.FindByDisplayAsync(name);
        // Returns null when no channel has that display name.
        return entity?.Key;
    }
    [UnitOfWork]
    public async Task<EventSourceDto> GetWithKeyAsync(string key)
    {
        var entity = await _eventSourceManager.FindByKeyAsync(key);
        return ObjectMapper.Map<EventSource, EventSourceDto>(entity);
    }
}
