/*
 * Starts a remote approval workflow for an event item and records the outcome, overriding the
 * audit-workflow step of EventItemCloseService. On success the item moves to Discussion and gets
 * an event record carrying the process instance id. On any failure the error is logged and the
 * item is set to Closed. The entity is only changed in memory; this method makes no repository
 * save.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Jalrizo.Esc;
using Jalrizo.Esc.Eventing;
using Jalrizo.Esc.Settings;
using Jalrizo.Esc.Localization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.SettingManagement;
using Volo.Abp.Timing;
using Hd.AbpFlowable.Flowables;
using Hd.AbpFlowable.ProcessInstances.Dtos;

namespace Jalrizo.Esc.Eventing
{
    /// <summary>
    /// With TryRegister, ABP registers this class only when no other implementation of its services
    /// is already registered.
    /// </summary>
    [Dependency(TryRegister = true)]
    public class EventItemCloseServiceWithWorkflow : EventItemCloseService, IEventItemCloseService
    {
        private readonly IRemoteProcessInstanceManager _remoteProcessInstanceManager;

        private readonly IEventRecordAppService _eventRecordAppService;

        public EventItemCloseServiceWithWorkflow(
            
            ISettingManager settingManager,
            IRemoteProcessInstanceManager remoteProcessInstanceManager, 
            IEventItemRepository eventItemRepository,
            IEventRecordAppService eventRecordAppService)
            :base(settingManager, eventItemRepository)
        {
            _remoteProcessInstanceManager = remoteProcessInstanceManager;
            _eventRecordAppService = eventRecordAppService;
        }
        public override async Task CreateAuditWorkflowAsync(EventItem entity, string workflowKey, Guid? userId = null)
        {
            try
            {
                // BusinessKey is the item id as a string, which links the process instance back to
                // the item. The item's TenantId overrides the definition tenant.
                var result = await _remoteProcessInstanceManager.StartProcessAsync(new StartProcessInstanceDto
                {
                    BusinessKey = entity.Id.ToString(),
                    Name = $"事件【{entity.Title}】审批",
                    OverrideDefinitionTenantId = entity.TenantId,
                    ProcessDefinitionKey = workflowKey,
                    StartUserId = userId,
                    DepartmentId = entity.DutyOrganizationUnitId,
                    BusinessType = "flowable.esc.audit"
                });

                // Status and instance id are set only after StartProcessAsync returns, so a failed
                // start never sets Discussion.
                entity.SetStatus(EventStatus.Discussion);
                entity.SetCurrentAuditInstanceId(result.ProcessInstanceId);

                // UserId falls back to Guid.Empty when no starter is given; the record carries
                // empty content and no files.
                var record = new CreateEventRecordDto
                {
                    MessageType = EventRecordMessageType.MessageTip,
                    SysDesc = "事件发起审批流程成功",
                    EventCode = entity.Code,
                    Content = string.Empty,
                    UserId = userId ?? Guid.Empty,
                    Files = null,
                    EntityId = entity.Id.ToString()
                };

                // The instance id is also stored in the record's ExtraProperties under
                // "CurrentAuditInstanceId".
                record.ExtraProperties.Add("CurrentAuditInstanceId", result.ProcessInstanceId);
                

                await _eventRecordAppService.CreateEventRecordAsync(record);

            }
            catch (Exception e)
            {
                Logger.LogError("事件发起审批失败！");
                Logger.LogException(e);
                // If record creation fails after the two setters above, Closed overwrites
                // Discussion, while the audit instance id already set on the entity stays.
                entity.SetStatus(EventStatus.Closed);

            }
        }

       
    }
}
