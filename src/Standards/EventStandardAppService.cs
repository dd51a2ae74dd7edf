/*
 * Create, import, read, list, update and delete operations for event standards, each holding a
 * description and a time limit under the current tenant. Writes go through the standard manager
 * and reads use the repository, with entities mapped to DTOs by the object mapper. Create and
 * Update return the caller's input DTO rather than re-reading the entity, so a value changed by
 * the manager on save does not show in the result.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Collections;
using Jalrizo.Esc.Eventing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using AutoMapper;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.AutoMapper;
using Volo.Abp;

namespace Jalrizo.Esc.Standards;

public class EventStandardAppService : EscAppService,
    IEventStandardAppService
{
    private readonly IEventStandardRepository Repository;
    private readonly IEventStandardManager _eventStandardManager;

    public EventStandardAppService(IEventStandardManager eventStandardManager,
        IEventStandardRepository repository)
    {
        Repository = repository;
        _eventStandardManager = eventStandardManager;
    }

    #region 重写方法

    [Authorize("Esc.EventStandard.Creation")]
    public async Task<EventStandardDto> CreateAsync(EventStandardDto input)
    {
        var id = GuidGenerator.Create();
        var entity = new EventStandard(
            id,
            input.Description,
            input.TimeLimit,
            CurrentTenant.Id
        );
        await _eventStandardManager.CreateAsync(entity);
        // The generated Id is copied onto the input so that the caller gets the new key back.
        input.Id = id;
        return input;
    }

    [Authorize("Esc.EventStandard.Deletion")]
    public async Task DeleteAsync(Guid id)
    {
        await _eventStandardManager.DeleteAsync(id);
    }

    public async Task<EventStandardDto> GetAsync(Guid id)
    {
        var entity = await Repository.GetAsync(id);
        return ObjectMapper.Map<EventStandard, EventStandardDto>(entity);
    }

    public async Task<PagedResultDto<EventStandardDto>> GetListAsync(PagedAndSortedResultRequestDto input)
    {
        var result = new PagedResultDto<EventStandardDto>();
        // Sorting, page size and skip count are passed through unchanged to the repository.
        var entities = await Repository.GetListAsync(input.Sorting, input.MaxResultCount, input.SkipCount);
        result.Items = ObjectMapper.Map<IList<EventStandard>, IList<EventStandardDto>>(entities).ToList();
        // TotalCount comes from a separate count query that ignores MaxResultCount and SkipCount,
        // so it can be larger than Items.Count.
        result.TotalCount = await Repository.GetCountAsync("");
        return result;
    }

    [Authorize("Esc.EventStandard.Creation")]
    public async Task<ImportEventStandardOutput> ImportAsync(ImportEventStandardInput input)
    {
        // Each item is created through its own manager call with no duplicate check; an exception
        // stops the loop, so later items are not processed.
        foreach (var item in input.Items)
        {
            var entity = new EventStandard(
                GuidGenerator.Create(),
                item.Description,
                item.TimeLimit,
                CurrentTenant.Id);
            await _eventStandardManager.CreateAsync(entity);
        }

        return ImportEventStandardOutput.Success;
    }

    #endregion

    /// <summary>
    /// 修改
    /// </summary>
    [Authorize("Esc.EventStandard.Edit")]
    public async Task<EventStandardDto> UpdateAsync(Guid id, EventStandardDto input)
    {
        // Only Description and TimeLimit are copied; GetAsync throws if the Id does not exist.
        var entity = await Repository.GetAsync(id);
        entity.Description = input.Description;
        entity.TimeLimit = input.TimeLimit;
        await _eventStandardManager.UpdateAsync(entity);
        return input;
    }
}
