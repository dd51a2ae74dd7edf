/*
 * Reacts to local create and update events for event items by queuing a background job. That job
 * creates or fills the item's discussion channel with members of the item's organization units and
 * its duty unit. Creation also queues a settings job.
 */
using Jalrizo.Esc.Eventing;
using Jalrizo.Esc.Settings;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.EventBus;

namespace Jalrizo.Esc.WebChats;

public class EventItemEntityChangedLocalEventHandler: 
    ILocalEventHandler<EntityCreatedEventData<EventItem>>,
    ILocalEventHandler<EntityUpdatedEventData<EventItem>>,
    ITransientDependency
{
    private readonly IBackgroundJobManager _backgroundJobManager;

    public EventItemEntityChangedLocalEventHandler(IBackgroundJobManager backgroundJobManager)
    {
        _backgroundJobManager = backgroundJobManager;
    }

    public async Task HandleEventAsync(EntityCreatedEventData<EventItem> eventData)
    {
        var eventItem = eventData.Entity;
        var organizationUnits = eventItem.OrganizationUnits.Select(x => x.OrganizationUnitId).ToList();
        // The duty unit is added after the item's units even if it is already listed; the job
        // drops the resulting duplicate users with Distinct.
        organizationUnits.Add(eventItem.DutyOrganizationUnitId);
        await EnqueueChannelJobAsync(eventItem, organizationUnits);
        await _backgroundJobManager.EnqueueAsync(new EventItemSettingsBackgroundJobArgs { EventItemId = eventItem.Id, TenantId = eventItem.TenantId });
    }

    public async Task HandleEventAsync(EntityUpdatedEventData<EventItem> eventData)
    {
        var eventItem = eventData.Entity;
        // On update, the channel job is queued only when the item has at least one organization
        // unit.
        if (eventItem.OrganizationUnits != null && eventItem.OrganizationUnits.Any())
        {
            var organizationUnits = eventItem.OrganizationUnits.Select(x => x.OrganizationUnitId).ToList();
            organizationUnits.Add(eventItem.DutyOrganizationUnitId);
            await EnqueueChannelJobAsync(eventItem, organizationUnits);
        }
    }

    private Task EnqueueChannelJobAsync(EventItem eventItem, List<Guid> organizationUnits)
    {
        // Passing the current channel id lets the job choose: null or empty creates a channel, and
        // any other value makes the members join it.
        return _backgroundJobManager.EnqueueAsync(new EventItemWebChatChannelBackgroundArgs
        {
            EventItemId = eventItem.Id, OrganizationUnits = organizationUnits, ChannelId = eventItem.DiscussChannelId, TenantId = eventItem.TenantId
        });
    }
}
