/*
 * Manages the channels through which business systems feed events into the system for the current
 * tenant: it creates a channel with a generated key, updates it, enables or disables it, deletes
 * it, reads it, lists it, and marks it online by key. Create, update, enable and delete go through
 * the event source manager, while listing and the online flag use the repository directly. Every
 * DTO returned by create, update and list passes through MapEntity, which fills in the dispatch
 * unit's display name. OnlineAsync only ever sets Online to true; EventSourceOnlineStateWorker
 * clears it again.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using Jalrizo.Esc.Eventing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using AutoMapper;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Guids;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.AutoMapper;
using Volo.Abp;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace Jalrizo.Esc.Sources;
/// <summary>
/// 事件来源渠道
/// 1、支持系统维护接入事件系统的业务系统，并为其分配KEY，用于请求点的唯一验证
/// </summary>
public class EventSourceAppService : EscAppService, IEventSourceAppService
{
    private readonly IEventSourceManager _eventSourceManager;
    private readonly IEventSourceRepository _eventSourceRepository;
    private readonly IHdOrganizationUnitLookupAppService _hdOrganizationUnitLookupAppService;
    private readonly IEventSourceDataSeeder _eventSourceDataSeeder;
    public EventSourceAppService(
        IEventSourceRepository eventSourceRepository,
        IEventSourceManager eventSourceManager,
        IHdOrganizationUnitLookupAppService hdOrganizationUnitLookupAppService,
        IEventSourceDataSeeder eventSourceDataSeeder)
    {
        _eventSourceRepository = eventSourceRepository;
        _eventSourceManager = eventSourceManager;
        _hdOrganizationUnitLookupAppService = hdOrganizationUnitLookupAppService;
        _eventSourceDataSeeder = eventSourceDataSeeder;
    }

    /// <summary>
    /// 只允许租户管理员操作。管理员可以新增、删除、修改事件来源渠道
    /// </summary>
    [Authorize("Esc.EventSource.Creation")]
    [UnitOfWork]
    public async Task<EventSourceDto> CreateAsync(CreateEventSourceInput input)
    {
        // The key is a fresh GUID in "N" format (32 hex digits, no hyphens) and is independent of
        // the entity Id, which comes from a second GUID.
        var key = GuidGenerator.Create().ToString("N");
        // New channels always start enabled and belong to the caller's current tenant.
        var entity = new EventSource(GuidGenerator.Create(), CurrentTenant.Id)
        {
            DispatchOrganizationUnitId = input.DispatchOrganizationUnitId,
            Display = input.Display,
            Domain = input.Domain,
            Enabled = true
        }.SetKey(key);
        var newEntity = await _eventSourceManager.CreateAsync(entity);
        return MapEntity(newEntity);
    }

    [Authorize("Esc.EventSource.Delete")]
    [UnitOfWork]
    public async Task DeleteAsync(Guid id)
    {
        await _eventSourceManager.DeleteAsync(id);
    }

    [UnitOfWork]
    public async Task<EventSourceDto> GetAsync(Guid id)
    {
        // Mapped without MapEntity, so DispatchOrganizationUnitDisplay stays unset in this result.
        var entity = await _eventSourceManager.FindByIdAsync(id);
        return ObjectMapper.Map<EventSource, EventSourceDto>(entity);
    }

    [Authorize]
    [UnitOfWork]
    public async Task<List<EventSourceDto>> GetListAsync()
    {
        // Seeding runs before the query on every list call, so seeded rows already appear in this
        // result.
        await _eventSourceDataSeeder.SeedAsync(CurrentTenant.Id);
        // Each row goes through MapEntity, so the organization unit list is fetched once per row.
        return (await _eventSourceRepository.GetListAsync("Display")).Select(x => MapEntity(x)).ToList();
    }

    /// <summary>
    /// Carries no authorization or unit-of-work attribute and is driven only by the key; an unknown
    /// key finds nothing and the method returns without change.
    /// </summary>
    public async Task OnlineAsync(string key)
    {
        Logger.LogDebug("改變狀態 1");
        var entity = await _eventSourceManager.FindByKeyAsync(key);
        Logger.LogDebug("改變狀態 2:" + entity?.Id);

        // Writes only when the flag actually changes, so repeated calls from an already online
        // channel cost just the lookup.
        if (entity != null && !entity.Online)
        {
            entity.Online = true;
            await _eventSourceRepository.UpdateAsync(entity, true);
        }
    }

    [Authorize("Esc.EventSource.Edit")]
    [UnitOfWork]
    public async Task SetEnableAsync(SetEventSourceEnableInput input)
    {
        // Repository GetAsync throws when the Id does not exist, so no null check follows.
        var entity = await _eventSourceRepository.GetAsync(input.Id);
        entity.Enabled = input.Enabled;
        await _eventSourceManager.UpdateAsync(entity);
    }

    [Authorize("Esc.EventSource.Edit")]
    [UnitOfWork]
    public async Task<EventSourceDto> UpdateAsync(UpdateEventSourceInput input)
    {
        // Only these three fields change; Key, Enabled and Online keep their stored values.
        var entity = await _eventSourceRepository.GetAsync(input.Id);
        entity.DispatchOrganizationUnitId = input.DispatchOrganizationUnitId;
        entity.Display = input.Display;
        entity.Domain = input.Domain;
        var newEntity = await _eventSourceManager.UpdateAsync(entity);

        return MapEntity(newEntity);
    }

    /// <summary>
    /// Fills the display name by blocking on the asynchronous organization unit lookup with
    /// AsyncHelper.RunSync and matching the units by Id; when no unit matches, the display name
    /// stays null.
    /// </summary>
    private EventSourceDto MapEntity(EventSource entity)
    {
        var items = AsyncHelper.RunSync(async () => await _hdOrganizationUnitLookupAppService.GetListAllAsync()).Items;
        var dto = ObjectMapper.Map<EventSource, EventSourceDto>(entity);
        dto.DispatchOrganizationUnitDisplay = items.FirstOrDefault(x => x.Id == dto.DispatchOrganizationUnitId)
            ?.DisplayName;
        return dto;
    }
}
