/*
 * Decides how an event item is closed, using two settings read for the current tenant: a
 * comma-separated list of severity levels and an audit workflow key. When the key is set and the
 * item's level is in the list, CloseAsync hands the item to the overridable
 * CreateAuditWorkflowAsync, whose base version just ends it. In every other case the item is ended
 * at once.
 */
using Jalrizo.Esc.Settings;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.SettingManagement;

namespace Jalrizo.Esc.Eventing;

public interface IEventItemCloseService
{
    Task CloseAsync(EventItem entity, Guid? userId = null);
}

public class EventItemCloseService(ISettingManager settingManager, IEventItemRepository eventItemRepository)
    : IEventItemCloseService, ITransientDependency
{
    public ILogger<EventItemCloseService> Logger { get; set; }
    protected IEventItemRepository EventItemRepository { get; } = eventItemRepository;

    public async Task CloseAsync(EventItem entity, Guid? userId = null)
    {
        var levels = await settingManager.GetOrNullForCurrentTenantAsync(EscSettings.EventItemCloseConditions.CloseConditions);
        var key = await settingManager.GetOrNullForCurrentTenantAsync(EscSettings.EventItemCloseConditions.AuditWorkflowKey);
        // Example: levels "3, 4" splits with trimming into "3" and "4", so an item with
        // SeverityLevel 4 takes the workflow path. A null levels value becomes "" and matches no
        // level.
        if (!key.IsNullOrWhiteSpace() && (levels ?? "").Split(',', StringSplitOptions.TrimEntries).Contains(entity.SeverityLevel.ToString()))
        {
            await CreateAuditWorkflowAsync(entity, key, userId);
            return;
        }
        // Only the in-memory entity changes; saving is left to the caller.
        entity.End(DateTime.Now);
    }

    public virtual Task CreateAuditWorkflowAsync(EventItem entity, string workflowKey, Guid? userId = null)
    {
        entity.End(DateTime.Now);
        return Task.CompletedTask;
    }
}
