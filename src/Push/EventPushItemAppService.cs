/*
 * Manages push targets: create, read, paged listing, update and delete, with each entity mapped to
 * EventPushItemDto through ObjectMapper. Creation checks that the name is unique with
 * Repository.FindAsync before inserting under a new Guid and the current tenant. Deletion asks the
 * push record repository first. Write operations each add their own permission on top of the
 * class-level authorization, while reads need only that.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Hd.AbpExtensions.ErrorCodes;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace Jalrizo.Esc.Push;

/// <summary>
/// Manages push targets. EventPushRecordRepository holds push records and is used only to block
/// deleting targets that are already in use. Callers must be authenticated.
/// </summary>
[Authorize]
public class EventPushItemAppService : EscAppService, IEventPushItemAppService
{
    protected IEventPushItemRepository Repository { get; set; }
    
    protected IEventPushRecordRepository EventPushRecordRepository { get; set; }

    public EventPushItemAppService(IEventPushItemRepository eventPushItemRepository,
        IEventPushRecordRepository eventPushRecordRepository)
    {
        Repository = eventPushItemRepository;
        EventPushRecordRepository = eventPushRecordRepository;
    }

    [Authorize(EscPermissions.EventPushItem.Creation)]
    public async Task<EventPushItemDto> CreateAsync(CreateEventPushItemDto input)
    {
        // Check.NotNullOrEmpty throws an ArgumentException for a null or empty value. ApiKey is
        // not checked, so it may arrive null or empty.
        Check.NotNullOrEmpty(input.Name, nameof(input.Name));
        Check.NotNullOrEmpty(input.Domain, nameof(input.Domain));
        Check.NotNullOrEmpty(input.Api, nameof(input.Api));
        
        var eventPushItem =
            await Repository.FindAsync(input.Name);
        // A target with the same name already exists, so the insert is refused with a user-facing
        // error code.
        if (eventPushItem != null)
        {
            throw new JalrizoUserFriendlyException(ErrorDescriber.EventPushItemExist);
        }

        // The true argument saves immediately, so the mapped result reflects the stored row.
        var result =
            await Repository.InsertAsync(new EventPushItem(GuidGenerator.Create(), input.Name, input.Domain, input.Api, input.ApiKey, CurrentTenant.Id), true);

        return ObjectMapper.Map<EventPushItem, EventPushItemDto>(result);
    }

    [Authorize(EscPermissions.EventPushItem.Delete)]
    public async Task DeleteAsync(Guid id)
    {
        // The target is deleted only when no push record refers to it. Otherwise the method
        // returns normally without deleting anything.
        if (await EventPushRecordRepository.UsedWithItemAsync(id)==false)
        {
            await Repository.DeleteAsync(id);
        }
    }

    public async Task<EventPushItemDto> GetAsync(Guid id)
    {
        // Repository.GetAsync throws when no entity has this id, unlike FindByNameAsync below,
        // which uses FindAsync.
        return ObjectMapper.Map<EventPushItem, EventPushItemDto>(await Repository.GetAsync(id));
    }

    public async Task<PagedResultDto<EventPushItemDto>> GetListAsync(GetEventPushItemInput input)
    {
        var list =
            await Repository
                .GetListAsync(input.Filter, input.SkipCount, input.MaxResultCount);
        // The count uses the same filter as the page query, so TotalCount covers every match, not
        // just the returned page.
        var totalCount =
            await Repository.GetCountAsync(input.Filter);
        return new PagedResultDto<EventPushItemDto>(totalCount,
            list.Select(x => ObjectMapper.Map<EventPushItem, EventPushItemDto>(x)).ToList());
    }

    [Authorize(EscPermissions.EventPushItem.Edit)]
    public async Task<EventPushItemDto> UpdateAsync(Guid id, UpdateEventPushItemDto input)
    {
        var entity =
            await Repository.GetAsync(id);
        // Changes go through the entity's own Update method. None of the name or empty-value
        // checks from CreateAsync run on this path.
        entity.Update(id, input.Name, input.Domain, input.Api, input.ApiKey, input.Enabled);
        await Repository.UpdateAsync(entity);
        return ObjectMapper.Map<EventPushItem, EventPushItemDto>(entity);
    }

    public async Task<EventPushItemDto> FindByNameAsync(string name)
    {
        return ObjectMapper.Map<EventPushItem, EventPushItemDto>(await Repository.FindAsync(name));
    }
}
