/*
 * Background job that, under the tenant in its arguments, loads the event item and collects the
 * members of each listed organization unit. It then either creates a discussion channel holding
 * them and saves its id on the item, or adds them to the channel already recorded. A missing item
 * ends the job without doing anything.
 */
using Microsoft.Extensions.Logging;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using Hd.WebChat;
using Hd.WebChat.Chat;
using Hd.WebChat.Users;
using Jalrizo.Esc.Eventing;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
namespace Jalrizo.Esc.WebChats;

public class EventItemWebChatChannelManager: 
    AsyncBackgroundJob<EventItemWebChatChannelBackgroundArgs>,
    ITransientDependency
{
    public ICurrentTenant CurrentTenant { get; set; }

    protected IChatChannelAppService ChatChannelAppService { get; }
    protected IHdOrganizationUnitLookupAppService OrganizationUnitLookupAppService { get; }
    private readonly IEventItemManager _eventItemManager;

    public EventItemWebChatChannelManager(
        IChatChannelAppService chatChannelAppService, 
        IHdOrganizationUnitLookupAppService organizationUnitLookupAppService,
        IEventItemManager eventItemManager)
    {
        ChatChannelAppService = chatChannelAppService;
        OrganizationUnitLookupAppService = organizationUnitLookupAppService;
        _eventItemManager = eventItemManager;
    }

    [UnitOfWork]
    public override async Task ExecuteAsync(EventItemWebChatChannelBackgroundArgs args)
    {
        try
        {
            // Jobs run outside any request, so the tenant from the arguments is set before the
            // lookups and the update.
            using (CurrentTenant.Change(args.TenantId))
            {
                var eventItem = await _eventItemManager.FindByIdAsync(args.EventItemId);
                if (eventItem is null)
                {
                    return;
                }

                var users = new List<HdIdentityUserDto>();
                foreach (var organizationUnitId in args.OrganizationUnits)
                {
                    // One lookup per unit, each asking for at most 999 members.
                    var members = await OrganizationUnitLookupAppService.GetMembersAsync(organizationUnitId, new HdGetIdentityUsersInput
                    {
                        MaxResultCount = 999,
                    });
                    users.AddRange(members.Items);
                }

                if (args.ChannelId.IsNullOrEmpty())
                {
                    // The item id becomes the channel name, and Distinct sends a user found in two
                    // units, for example a unit and the duty unit, only once.
                    var result = await ChatChannelAppService.CreateAsync(new CreateChannelDto
                    {
                        Name = args.EventItemId.ToString(),
                        Description = "事件中心事件讨论组",
                        UserCountLimit = 0,
                        InitUsers = users.Select(x => x.Id).Distinct().ToList(),
                    });
                    // Saving the item raises an update event, which can queue another job; with
                    // the id now set, that job takes the join branch.
                    eventItem.SetDiscussChannelId(result.Id.ToString());
                    await _eventItemManager.UpdateAsync(eventItem);
                }
                else
                {
                    // A channel id that is not a valid GUID makes Guid.Parse throw, and the catch
                    // below handles that failure.
                    await ChatChannelAppService.JoinAsync(Guid.Parse(args.ChannelId), new UserListDto
                    {
                        UserIds = users.Select(x => x.Id).Distinct().ToList(),
                    });
                }
            }
        }
        catch (Exception e)
        {
            // Every failure is logged with its exception and rethrown, so the background job fails.
            Logger.LogError(e, "创建事件讨论组报错！");
            throw;
        }
    }
}
