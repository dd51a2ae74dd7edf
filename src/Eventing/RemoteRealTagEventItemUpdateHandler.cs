/*
 * Handles an update notice for an event item identified by id. It loads the item inside a unit of
 * work and returns without action when no item has that id. Otherwise it reads the item's
 * "TagName" extra property through the injected JSON serializer.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Json;
using Volo.Abp.Uow;

namespace Jalrizo.Esc.Eventing;

/// <summary>
/// With ReplaceServices, ABP registers this class in place of other registrations of
/// IRealTagEventItemUpdateHandler.
/// </summary>
[Dependency(ReplaceServices = true)]
public class RemoteRealTagEventItemUpdateHandler : IRealTagEventItemUpdateHandler, ITransientDependency
{
    private readonly IEventItemRepository _eventItemRepository;
    protected IJsonSerializer JsonSerializer { get; }

    public RemoteRealTagEventItemUpdateHandler(IJsonSerializer jsonSerializer,IEventItemRepository eventItemRepository)
    {
        JsonSerializer = jsonSerializer;
        _eventItemRepository = eventItemRepository;
    }
    
    /// <summary>
    /// The method is virtual so ABP's interception can wrap it in the unit of work.
    /// </summary>
    [UnitOfWork]
    public virtual async Task UpdateAsync(Guid id)
    {
        var eventItem = await _eventItemRepository.FindAsync(id);
        if (eventItem == null)
        {
            return;
        }
        eventItem.GetExtraPropertyValue("TagName",JsonSerializer);
    }
}
