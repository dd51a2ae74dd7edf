/*
 * Reacts to a completed workflow task by storing an audit record for the matching event item. It
 * handles only events with business type "flowable.esc.audit" whose business id parses as a Guid.
 * The lookup and insert run under the event's tenant, and the user service is resolved lazily at
 * that point. Any exception is logged and not rethrown, so the caller never sees a failure.
 */
using System;
using System.Threading.Tasks;
using Hd.AbpFlowable.Flowables;
using Microsoft.Extensions.Logging;
using DataPipeline.Application.Contracts.Users;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace Jalrizo.Esc.Eventing.Workflows;

public class FlowableTaskInstanceCompletedHandler: ITaskInstanceCompletedEventHandler, ITransientDependency
{
    private readonly IEventItemAuditRecordRepository _eventItemAuditRecordRepository;
    private readonly IEventItemRepository _eventItemRepository;
    public IClock Clock { get; set; }
    public ILogger<FlowableTaskInstanceCompletedHandler> Logger { get; set; }
    /// <summary>
    /// GuidGenerator and CurrentTenant are not assigned by the constructor, so they must be set,
    /// for example by ABP property injection, before DoWorkAsync runs.
    /// </summary>
    public IGuidGenerator GuidGenerator { get; set; }
    public ICurrentTenant CurrentTenant { get; set; }
    public IAbpLazyServiceProvider LazyServiceProvider { get; set; }

    public FlowableTaskInstanceCompletedHandler(IClock clock, ILogger<FlowableTaskInstanceCompletedHandler> logger,
        IAbpLazyServiceProvider abpLazyServiceProvider, IEventItemAuditRecordRepository eventItemAuditRecordRepository, IEventItemRepository eventItemRepository)
    {
        Clock = clock;
        Logger = logger;
        LazyServiceProvider = abpLazyServiceProvider;
        _eventItemAuditRecordRepository = eventItemAuditRecordRepository;
        _eventItemRepository = eventItemRepository;
    }

    /// <summary>
    /// Maps a task outcome to display text. Unknown and any value not listed share the default
    /// text.
    /// </summary>
    private string GetResult(TaskInstanceResult result)
    {
        switch (result)
        {
            case TaskInstanceResult.Pass:
                return "通过";
            case TaskInstanceResult.Reject:
                return "驳回";
            case TaskInstanceResult.Unknown:
            default:
                return "未知结果";
        }
    }
    
    /// <summary>
    /// The unit of work is transactional, and the method is virtual so ABP's interceptor can apply
    /// it.
    /// </summary>
    [UnitOfWork(true)]
    public virtual async Task DoWorkAsync(TaskInstanceCompletedEventData eventData)
    {
        try
        {
            if (eventData.BusinessType == "flowable.esc.audit" && Guid.TryParse(eventData.BusinessId, out Guid id))
            {
                // Disposing the Change scope restores the previous tenant, so only the lookup and
                // insert see the event's tenant.
                using (CurrentTenant.Change(eventData.TenantId))
                {
                    var entity = await _eventItemRepository.FindByIdAsync(id, false);
                    if (entity == null)
                    {
                        // A missing event item ends the handling with a warning and no audit
                        // record.
                        Logger.LogWarning($"事件审批节点事件没有找到id{id}对于的事件");
                        return;
                    }

                    // If no user is found, user?.GetFullName() yields null, and the record is
                    // still inserted with a null name.
                    var user = await LazyServiceProvider.LazyGetRequiredService<IHdUserAppService>().FindByIdAsync(eventData.UserId);
                    // The record is tied to the event's current audit instance and stamped with
                    // Clock.Now, along with the outcome, user id and remark from the event.
                    var auditRecord = new EventItemAuditRecord(GuidGenerator.Create(),id, entity.CurrentAuditInstanceId, eventData.Outcome,eventData.UserId,user?.GetFullName(),Clock.Now,eventData.Remark);
                    // Passing true asks the repository to save immediately rather than at the end
                    // of the unit of work.
                    await _eventItemAuditRecordRepository.InsertAsync(auditRecord, true);
                }
            }
        }
        catch (Exception e)
        {
            Logger.LogError("添加审批记录失败！");
            Logger.LogException(e);
        }
    }
}
