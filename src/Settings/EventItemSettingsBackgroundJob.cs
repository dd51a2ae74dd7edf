/*
 * Applies the tenant's event settings to a single event item, identified by the job args. Under
 * the args' tenant it loads the item and the settings from IEscSettingsAppService.GetAsync. It
 * then runs three steps in order: auto-ignore, auto-push and organization-unit visibility. The
 * steps are called one after another regardless of outcome, so an item that was just ignored still
 * goes through the push and visibility rules. Any exception that reaches ExecuteAsync is logged
 * rather than rethrown, so the job manager sees the run as completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Events;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;
using Jalrizo.Esc.Eventing;
using Jalrizo.Esc.Push;
using Jalrizo.Esc.Settings.Dtos;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace Jalrizo.Esc.Settings;

public class EventItemSettingsBackgroundJob : AsyncBackgroundJob<EventItemSettingsBackgroundJobArgs>, ITransientDependency
{
    private readonly IEventItemCloseService _eventItemCloseService;


    /// <summary>
    /// Filled by property injection. ExecuteAsync uses it to switch to the job's tenant.
    /// </summary>
    public ICurrentTenant CurrentTenant { get; set; }

    protected IEventItemPushService EventItemPushService { get; }
    protected IClock Clock { get; }
    private readonly IEventItemManager _eventItemManager;

    private readonly IEscSettingsAppService _escSettingsAppService;

    public EventItemSettingsBackgroundJob(IEscSettingsAppService escSettingsAppService,
        IEventItemManager eventItemManager, IEventItemPushService eventItemPushService, IClock clock,
        IEventItemCloseService eventItemCloseService)
    {
        Clock = clock;
        _escSettingsAppService = escSettingsAppService;
        EventItemPushService = eventItemPushService;
        _eventItemCloseService = eventItemCloseService;
        _eventItemManager = eventItemManager;
    }

    /// <summary>
    /// Changes made through the manager calls are committed when ExecuteAsync returns. Because
    /// exceptions are caught inside, the unit of work also completes after a step has failed
    /// partway.
    /// </summary>
    [UnitOfWork]
    public async override Task ExecuteAsync(EventItemSettingsBackgroundJobArgs args)
    {
        try
        {
            // The switch is needed because the settings and the item lookups are tenant-scoped. A
            // null TenantId switches to the host side.
            using (CurrentTenant.Change(args.TenantId))
            {
                EventItem eventItem = await _eventItemManager.FindByIdAsync(args.EventItemId);
                var settings = await _escSettingsAppService.GetAsync();

                await AutoIgnoreSetting(eventItem, settings);
                
                await AutoPushSetting(eventItem, settings);

                await OrganizationUnitVisibleSetting(eventItem, settings);
            }
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
        }
    }

    /// <summary>
    /// Two rules are checked in order, and the first rule that ignores the item ends the method.
    /// With N = 10, if FindByTitleAsync returns two items and OccurTime was 4 minutes ago, the item
    /// is ignored. If OccurTime was 15 minutes ago, control falls through to the severity rule.
    /// </summary>
    private async Task AutoIgnoreSetting(EventItem eventItem, EscSettingsDto settings)
    {
        if (settings.IgnoreSameTitleWithMinutes > 0)
        {
            // 自动转收敛1.在n分钟内相同标题的时间不能超过2次
            var list = await _eventItemManager.FindByTitleAsync(eventItem.Title,
                Clock.Now.AddMinutes(-settings.IgnoreSameTitleWithMinutes));
            // 如果是没忽略的会把当前的事件算上,所以2条算作1的下一条
            if (list.Count >= 2)
            {
                // 如果配置了忽略时间,那么计算时间来看是否需要忽略,发现时间是从业务时间来.
                if ((Clock.Now - eventItem.OccurTime).TotalMinutes < settings.IgnoreSameTitleWithMinutes)
                {
                    await _eventItemManager.IgnoreAsync(eventItem);
                    // Returning here keeps IgnoreAsync from running a second time for the severity
                    // rule.
                    return;
                }
            }
        }

        // Null becomes "" so that ToLower cannot throw. The comparison is case-insensitive, so
        // "True" also enables the rule.
        var autoIgnoreNoSeverityOrNormalSeverity = settings.AutoIgnoreNoSeverityOrNormalSeverity ?? "";
        if (autoIgnoreNoSeverityOrNormalSeverity.ToLower() == "true")
        {
            // 自动转收敛2.无等级和正常等级
            // 5无等级,没有对应数据或者是范围外的数据都视为未知.
            if (eventItem.SeverityLevel == 5)
            {
                await _eventItemManager.IgnoreAsync(eventItem);
                return;
            }
        }
    }

    /// <summary>
    /// The setting is a list of "levels:guid" entries separated by '|', with the levels separated
    /// by commas. For "1,2:A|3:B" and SeverityLevel 2, only target A is pushed. Entries without ':'
    /// are skipped. A bad number or Guid throws while parsing, before any push, so the catch below
    /// is reached with nothing pushed.
    /// </summary>
    private async Task AutoPushSetting(EventItem eventItem, EscSettingsDto settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.SeverityAutoPushEventItems))
        {
            try
            {
                var autoPushEventItems = settings.SeverityAutoPushEventItems.Split('|');
                var pushItems = new List<Guid>();
                foreach (var autoPushEventItem in autoPushEventItems)
                {
                    if (autoPushEventItem.Contains(":"))
                    {
                        var levelsAndItem = autoPushEventItem.Split(':');
                        var levels =
                            levelsAndItem[0].Split(',').Select(x => int.Parse(x))
                                .ToList();

                        if (levels.Contains(eventItem.SeverityLevel))
                        {
                            pushItems.Add(Guid.Parse(levelsAndItem[1]));
                        }
                    }
                }

                foreach (var pushItem in pushItems)
                {
                    await EventItemPushService.PushAsync(eventItem.Code, pushItem);
                }

                // The status changes only when at least one target matched and the setting is
                // exactly "1", "2" or "3". Enum.Parse reads a numeric string as the member with
                // that underlying value. If a push throws first, the status is left unchanged.
                if (pushItems.Any()
                    && !string.IsNullOrWhiteSpace(settings.AutoPushAfterPushStateChange)
                    && (new[] { "1", "2", "3" }).Contains(settings.AutoPushAfterPushStateChange))
                {
                    var pushState =
                        Enum.Parse<EventStatus>(settings.AutoPushAfterPushStateChange);
                    eventItem.SetStatus(pushState);
                    // A closing status also runs the close service before the item is persisted.
                    if (pushState == EventStatus.Closed)
                    {
                        await _eventItemCloseService.CloseAsync(eventItem);
                    }

                    await _eventItemManager.UpdateAsync(eventItem);
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so ExecuteAsync still runs the visibility
                // step.
                Logger.LogError("配置自动推送出错：");
                Logger.LogException(ex);
            }
        }
    }

    /// <summary>
    /// Uses the same "levels:guid" format as auto-push, but the Guids are organization unit ids.
    /// They are all linked in one call, which still runs with an empty list when no entry matches
    /// the item's level.
    /// </summary>
    private async Task OrganizationUnitVisibleSetting(EventItem eventItem, EscSettingsDto settings)
    {
        Logger.LogDebug("OrganizationUnitVisibleSetting:" + settings.SeverityOrganizationUnitVisible);

        if (!string.IsNullOrWhiteSpace(settings.SeverityOrganizationUnitVisible))
        {
            try
            {
                var organizationVisibility = settings.SeverityOrganizationUnitVisible.Split('|');
                var organizationUnitIds = new List<Guid>();
                foreach (var severityOrganizationUnit in organizationVisibility)
                {
                    if (severityOrganizationUnit.Contains(":"))
                    {
                        var levelsAndItem = severityOrganizationUnit.Split(':');
                        var levels =
                            levelsAndItem[0].Split(',').Select(x => int.Parse(x))
                                .ToList();

                        if (levels.Contains(eventItem.SeverityLevel))
                        {
                            organizationUnitIds.Add(Guid.Parse(levelsAndItem[1]));
                        }
                    }
                }
                


                await _eventItemManager.LinkOrganizationUnitsAsync(eventItem.Code, organizationUnitIds);
            }
            catch (Exception ex)
            {
                // Parsing or linking errors end up here as a warning and are not passed on.
                Logger.LogWarning(ex, "配置组织可见性时出错：");
            }
        }
    }
}

/// <summary>
/// Carries what the job needs to reload its context: the event item id and the tenant to run under.
/// </summary>
public class EventItemSettingsBackgroundJobArgs
{
    public Guid EventItemId { get; set; }
    public Guid? TenantId { get; set; }
}
