/*
 * Handles the end of an event-audit workflow process. For business type "flowable.esc.audit" with
 * a Guid business id, it loads the event item. A pass ends the item; a reject, refuse or deletion
 * marks it Returned. It then saves the item and posts a system-info event record through
 * EventRecordAppService. That record states the result and carries the current audit instance id
 * plus an AuditCompleted flag. Failures are logged and not rethrown.
 */
using System;
using System.Threading.Tasks;
using Hd.AbpFlowable.Flowables;
using Jalrizo.Esc;
using Jalrizo.Esc.Eventing;
using Microsoft.Extensions.Logging;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace Jalrizo.Esc.Eventing.Workflows;

public class ProcessInstanceEndEventHandler : ProcessInstanceEndEventHandlerBase
    , IProcessInstanceEndEventHandler
{
    private readonly IEventItemRepository _eventItemRepository;
    private readonly EventRecordAppService _eventRecordAppService;

    public IClock Clock { get; private set; }

    public ProcessInstanceEndEventHandler(IClock clock, IEventItemRepository eventItemRepository, EventRecordAppService eventRecordAppService)
    {
        Clock = clock;
        _eventItemRepository = eventItemRepository;
        _eventRecordAppService = eventRecordAppService;
    }

    /// <summary>
    /// Maps a process result to the text placed in the record's SysDesc; a Refuse, for example,
    /// puts "拒绝" inside the brackets.
    /// </summary>
    private string GetResult(ProcessInstanceResult result)
    {
        switch (result)
        {
            case ProcessInstanceResult.Pass:
                return "通过";
            case ProcessInstanceResult.Reject:
                return "驳回";
            case ProcessInstanceResult.Refuse:
                return "拒绝";
            case ProcessInstanceResult.Deleted:
                return "非正常关闭";
            case ProcessInstanceResult.Unknown:
            default:
                return "未知结果";
        }
    }

    [UnitOfWork(true)]
    public override async Task HandleEventAsync(ProcessInstanceEndEventData eventData)
    {
        try
        {
            // Other business types, and ids that do not parse as a Guid, are ignored without
            // logging.
            if (eventData.BusinessType == "flowable.esc.audit" && Guid.TryParse(eventData.BusinessId, out Guid id))
            {
                var entity = await _eventItemRepository.FindByIdAsync(id, false);
                if (entity == null)
                {
                    Logger.LogWarning($"接收到事件审批完成事件，但是没有找到对于id:{eventData.BusinessId}的事件");
                    return;
                }

                // An Unknown result leaves the status unchanged, yet the item is still saved and a
                // record is still posted.
                if (eventData.Result == ProcessInstanceResult.Pass)
                {
                    entity.End(Clock.Now);
                }
                else if (eventData.Result == ProcessInstanceResult.Reject ||
                         eventData.Result == ProcessInstanceResult.Refuse 
                         || eventData.Result == ProcessInstanceResult.Deleted)
                {
                    entity.SetStatus(EventStatus.Returned);
                }

                // True saves the status change at once, before the event record is created.
                await _eventItemRepository.UpdateAsync(entity,true);
                
                // CreateEventRecordAsync finds the event again by entity.Code. If it throws, the
                // exception is logged below after the status update has already been saved.
                // Content is empty because the result text travels in SysDesc.
                await _eventRecordAppService.CreateEventRecordAsync(new CreateEventRecordDto
                {
                    EventCode = entity.Code,
                    Content = "",
                    SysDesc = "事件审批完成！审批结果为【"+GetResult(eventData.Result)+"】",
                    UserId = eventData.UserId,
                    MessageType = EventRecordMessageType.SystemInfo,
                    Files = null,
                    EntityId = entity.Id.ToString(),
                    ExtraProperties = new System.Collections.Generic.Dictionary<string, string>()
                    {
                        {"CurrentAuditInstanceId",entity.CurrentAuditInstanceId},
                        {"AuditCompleted","True"}
                    }
                });
            }
        }
        catch (Exception e)
        {
            // Logging here instead of rethrowing means the workflow side never learns that
            // handling failed.
            Logger.LogError("处理事件结束失败！");
            Logger.LogException(e);
        }
    }
}
