/*
 * Handles the life of an event: creating it with duplicate suppression and device details, listing
 * and counting events under a shared set of filters, and moving them through states such as
 * ignored, processing, merged, delayed and closed. Creation publishes a distributed message and
 * then writes a short-lived identity key into a distributed cache, and later creations read that
 * key to drop repeats. Most state changes go through the event item manager and then add a history
 * entry through CreateRecordAsync. Entities become DTOs through MapToOutPutAsync or
 * MapToOutPutsAsync, which add labels, attachments, watchers, orders, organization names and
 * merged children.
 */
using DataPipeline.Application.Contracts.OrgaizationUnits;
using DataPipeline.Application.Contracts.Users;
using Hd.AbpExtensions.ErrorCodes;
using Hd.EquipmentManagement.Devices;
using Jalrizo.Esc.Labels;
using Hd.Replying.Replies;
using Hd.Todo.Items;
using Hd.Todo.Items.Dtos;
using Hd.Utility.Date;
using Jalrizo.Esc.Eventing.Dtos;
using Jalrizo.Esc.Push;
using Jalrizo.Esc.Sources;
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrizo.Esc.Sdk;
using Jalrizo.Esc.Sdk.Dtos;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Caching;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Json;
using Volo.Abp.SettingManagement;
using Volo.Abp.Uow;
using Volo.Abp.Users;
using EventItemEto = Jalrizo.Esc.Eventing.ETOs.EventItemEto;

namespace Jalrizo.Esc.Eventing
{
    public class EventItemAppService : EscAppService, IEventItemAppService
    {
        private readonly IEventItemManager _eventItemManager;
        private readonly IEventItemRepository _eventItemRepository;
        private readonly IEventSourceManager _eventSourceManager;
        private readonly IEventLabelManager _eventLabelManager;
        private readonly IReplyRepository _replyRepository;
        private readonly IReplyAppService _replyAppService;
        private readonly IEventRecordAppService _eventRecordAppService;
        private readonly IEventItemCheckingAppService _eventItemCheckingAppService;
        private readonly IEventingRemoteService _eventingRemoteService;
        private readonly IDistributedEventBus _distributedEventBus;
        private readonly IHdUserAppService _hdUserAppService;
        private readonly IHdOrganizationUnitLookupAppService _hdOrganizationUnitLookupAppService;

        private readonly IRepository<DeviceInspectResultEventItem, Guid> _deviceInspectResultEventItems;
        private readonly IRepository<DeviceInspectItemEventItem, Guid> _deviceInspectItemEventItems;
        private readonly IEventItemTodoRepository _eventItemTodoRepository;
        private readonly IDeviceAppService _deviceAppService;
        private readonly IEventItemSubscribeLabelRepository _eventItemSubscribeLabelRepository;

        private readonly IJsonSerializer _jsonSerializer;
        private readonly IDeviceEventItemRepository _deviceEventItemRepository;
        private readonly IEventItemAuditRecordRepository _eventItemAuditRecordRepository;
        
        /// <summary>
        /// Holds event identity keys. A present entry makes CheckEventIdentityAsync report a
        /// duplicate, and CreateEventAsync writes each entry with a five second lifetime, so a key
        /// only blocks repeats for that long.
        /// </summary>
        protected IDistributedCache<EventItemName> EventItemNames { get; }
        /// <summary>
        /// These two services are resolved through LazyServiceProvider each time the property is
        /// read rather than injected in the constructor, and ConvertTodoAsync is their only user
        /// here.
        /// </summary>
        private ITodoItemAppService _todoItemAppService => LazyServiceProvider.LazyGetRequiredService<ITodoItemAppService>();
        private ITodoItemSourceAppService _todoItemSourceAppService => LazyServiceProvider.LazyGetRequiredService<ITodoItemSourceAppService>();
        /// <summary>
        /// Holds whole result pages from GetListAsync, keyed by the query's Key() followed by the
        /// current user id, each entry kept for ten seconds.
        /// </summary>
        protected IDistributedCache<EventItemCacheDto> EventListCache { get; }
        protected ISettingManager SettingManager { get; }
        protected readonly Dictionary<string, string> SystemSeverityDisposalSuggestionDicts = new Dictionary<string, string>();
        private readonly IEventItemCloseService _eventItemCloseService;
        public EventItemAppService(ISettingManager settingManager,
            IEventItemManager eventItemManager,
            IEventItemRepository eventItemRepository,
            IEventItemAuditRecordRepository eventItemAuditRecordRepository,
            IEventSourceManager eventSourceManager,
            IEventLabelManager eventLabelManager,
            IReplyRepository replyRepository,
            IReplyAppService replyAppService,
            IEventItemCheckingAppService eventItemCheckingAppService,
            IEventRecordAppService eventRecordAppService,
            IEventingRemoteService eventingRemoteService,
            IDistributedEventBus distributedEventBus,
            IHdUserAppService hdUserAppService,
            IHdOrganizationUnitLookupAppService hdOrganizationUnitLookupAppService,
            IDistributedCache<EventItemName> distributedCache,
            IRepository<DeviceInspectResultEventItem, Guid> deviceInspectResultEventItems,
            IRepository<DeviceInspectItemEventItem, Guid> deviceInspectItemEventItems,
            IEventItemTodoRepository eventItemTodoRepository,
            IDeviceAppService deviceAppService,
            IJsonSerializer jsonSerializer,
            IEventItemSubscribeLabelRepository eventItemSubscribeLabelRepository,
            IDeviceEventItemRepository deviceEventItems,
            IDistributedCache<EventItemCacheDto> eventListCache, IEventItemCloseService eventItemCloseService)
        {
            SettingManager = settingManager;
            EventListCache = eventListCache;
            _eventItemManager = eventItemManager;
            _eventItemRepository = eventItemRepository;
            _eventSourceManager = eventSourceManager;
            _eventLabelManager = eventLabelManager;
            _replyRepository = replyRepository;
            _replyAppService = replyAppService;
            _eventItemCheckingAppService = eventItemCheckingAppService;
            _eventRecordAppService = eventRecordAppService;
            _eventingRemoteService = eventingRemoteService;
            _distributedEventBus = distributedEventBus;
            _hdUserAppService = hdUserAppService;

            _hdOrganizationUnitLookupAppService = hdOrganizationUnitLookupAppService;
            EventItemNames = distributedCache;
            _deviceInspectResultEventItems = deviceInspectResultEventItems;
            _deviceInspectItemEventItems = deviceInspectItemEventItems;
            _eventItemTodoRepository = eventItemTodoRepository;
            _deviceAppService = deviceAppService;
            _jsonSerializer = jsonSerializer;
            _eventItemSubscribeLabelRepository = eventItemSubscribeLabelRepository;
            _deviceEventItemRepository = deviceEventItems;
            _eventItemAuditRecordRepository = eventItemAuditRecordRepository;
            _eventItemCloseService = eventItemCloseService;
        }

        /// <summary>
        /// 设置子组织
        /// </summary>
        /// <param name="organizationUnits"></param>
        /// <param name="dto"></param>
        /// <returns></returns>
        private async Task SetOrganizationUnit(List<HdOrganizationUnitWithDetailsDto> organizationUnits, EventItemDto dto)
        {
            // With no list passed in, the full organization unit list is fetched here. The
            // reassignment only changes the local parameter, so a caller that passes null pays for
            // one fetch on every call, including each recursive child mapping.
            if (organizationUnits == null)
            {
                organizationUnits = (await _hdOrganizationUnitLookupAppService.GetListAllAsync()).Items.ToList();
            }

            // A unit id with no match in the list, or a null id, leaves the display name null
            // instead of throwing.
            dto.DutyOrganizationUnit = organizationUnits.FirstOrDefault(x => x.Id == dto.DutyOrganizationUnitId)?.FullDisplayName;
            dto.DispatchOrganizationUnit = organizationUnits.FirstOrDefault(x => x.Id == dto.DispatchOrganizationUnitId)?.FullDisplayName;
        }

        /// <summary>
        /// 获取单个对象输出
        /// </summary>
        /// <param name="eventItem"></param>
        /// <param name="organizationUnits"></param>
        /// <returns></returns>
        private async Task<EventItemDto> MapToOutPutAsync(EventItem eventItem, List<HdOrganizationUnitWithDetailsDto> organizationUnits = null)
        {
            // A null entity maps to a null DTO, which is how GetAsync, FindByCodeAsync and
            // FindByIdentiferAsync return null for an unknown id, code or identifier.
            if (eventItem == null)
            {
                return null;
            }

            var dto = ObjectMapper.Map<EventItem, EventItemDto>(eventItem);
            // Failures while resolving organization names are logged and swallowed, so the DTO is
            // still returned, only with the two unit names left unset.
            try
            {
                await SetOrganizationUnit(organizationUnits, dto);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("解析部门出错：");
                Logger.LogException(ex);
            }

            // These lines read the entity's navigation collections directly. CreateEventAsync
            // loads Labels explicitly before it calls this method, so the labels it has just set
            // appear in the output.
            dto.Labels = eventItem.Labels.Select(x => x.Label.Text).ToList();
            dto.FileTokens = eventItem.Attachments.Select(x => x.FileToken).ToList();
            // StatusDisplay holds the enum member name, for example "Processing" for
            // EventStatus.Processing.
            dto.StatusDisplay = Enum.GetName(typeof(EventStatus), dto.Status);
            dto.WatchingUsers = eventItem.ItemWatches.Select(x => x.UserId).ToList();
            dto.Orders = eventItem.Orders.Select(x => new EventOrderDto { OrderCode = x.OrderCode, OrderTitle = x.OrderTitle, Status = x.Statu }).ToList();
            // Merged children are mapped with the same organization list, and MapToOutPutsAsync
            // recurses into each child's own Merges, so a chain of merges comes out as Children
            // nested to any depth.
            dto.Children = await MapToOutPutsAsync(eventItem.Merges.Select(x => x.Child).ToList(), organizationUnits);
            return dto;
        }

        /// <summary>
        /// 获取输出列表
        /// </summary>
        /// <param name="eventItems"></param>
        /// <param name="organizationUnits"></param>
        /// <returns></returns>
        private async Task<List<EventItemDto>> MapToOutPutsAsync(List<EventItem> eventItems, List<HdOrganizationUnitWithDetailsDto> organizationUnits = null)
        {
            // The list is mapped in one call, and then each DTO is paired back with its source
            // entity by Id to fill the collection-based fields. An empty input gives an empty
            // list.
            var dtos = ObjectMapper.Map<List<EventItem>, List<EventItemDto>>(eventItems);
            foreach (var dto in dtos)
            {
                // The DTOs come from this same list, so every Id has a match and First does not
                // throw here. If two entities shared an Id, the first one would be used for both.
                var eventItem = eventItems.First(x => x.Id == dto.Id);
                try
                {
                    await SetOrganizationUnit(organizationUnits, dto);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("解析部门出错：");
                    Logger.LogException(ex);
                }

                dto.Labels = eventItem.Labels.Select(x => x.Label.Text).ToList();
                dto.FileTokens = eventItem.Attachments.Select(x => x.FileToken).ToList();
                dto.StatusDisplay = Enum.GetName(typeof(EventStatus), dto.Status);
                dto.WatchingUsers = eventItem.ItemWatches.Select(x => x.UserId).ToList();
                dto.Orders = eventItem.Orders.Select(x => new EventOrderDto { OrderCode = x.OrderCode, OrderTitle = x.OrderTitle, Status = x.Statu }).ToList();
                // Children are mapped recursively in the same way as in MapToOutPutAsync, sharing
                // the caller's organization list.
                dto.Children = await MapToOutPutsAsync(eventItem.Merges.Select(x => x.Child).ToList(), organizationUnits);
            }
            return dtos;
        }

        /// <summary>
        /// 检查防重复事件
        /// </summary>
        /// <param name="identity"></param>
        /// <returns></returns>
        private async Task<bool> CheckEventIdentityAsync(string identity)
        {
            // This only looks up the cache and never the database. A cached entry means the same
            // identity was created within its expiry window, so the method returns false, meaning
            // do not create.
            var cachedData = await EventItemNames.GetAsync(identity);
            if (cachedData != null)
            {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// 创建事件
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [UnitOfWork(true)]
        public async Task<EventItemDto> CreateAsync(CreateEventInput input)
        {
            #region 防重复检查
            // The duplicate check is skipped when IgnoreCache is set. Otherwise a missing identity
            // is derived with input.ToKey(). CreateEventAsync later caches that same value, so a
            // second equal input within five seconds returns null and creates nothing.
            if (!input.IgnoreCache)
            {
                if (input.EventIdentity.IsNullOrEmpty())
                {
                    input.EventIdentity = input.ToKey();
                }

                if (!await CheckEventIdentityAsync(input.EventIdentity))
                {
                    return null;
                }
            }
            #endregion

            // The source is looked up before the tenant switch because its TenantId decides which
            // tenant the new event belongs to.
            var es = await _eventSourceManager.FindByIdAsync(input.EventSourceId);
            if (es == null)
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.EventSourceNotExist);
            }
            Logger.LogWarning($"创建事件：{input.Title} -- {input.EventSourceId} -- {es.Display}");
            // All creation work runs in the event source's tenant, so the event and its device
            // rows get es.TenantId whatever tenant the caller is in.
            using (CurrentTenant.Change(es.TenantId))
            {
                #region 设备巡检事件
                // Device inspection path: each abnormal item result becomes a separate event
                // cloned from the input. Its title gets the item name in 【】 and its description
                // names the device, the item and the result. For example, title "Pump check" with
                // items A and B gives "Pump check【A】" and "Pump check【B】".
                if (input.DeviceInspectItemResults != null)
                {
                    EventItemDto lastEvent = null;
                    foreach (var itemResult in input.DeviceInspectItemResults)
                    {
                        var itemInput = input.Clone();
                        itemInput.Title = itemInput.Title + "【" + itemResult.InspectItemName + "】";
                        itemInput.Description = $"【{itemResult.DeviceName}】【{itemResult.InspectItemName}】巡检结果异常。当前结果：{itemResult.Result}";
                        // Each cloned input goes through CreateEventAsync on its own, so each
                        // event gets its own labels, published message and cache write. A
                        // DeviceInspectItemEventItem row then links that event to its device and
                        // inspect item.
                        var itemEvent = await CreateEventAsync(itemInput, GuidGenerator.Create(),es);
                        DeviceInspectItemEventItem di = new DeviceInspectItemEventItem(GuidGenerator.Create(),
                            itemEvent.Id, itemResult.DeviceId, itemResult.DeviceName, itemResult.InspectItemId, itemResult.InspectItemName, itemResult.Result, itemResult.ImportanceLevel,
                            itemEvent.TenantId);
                        await _deviceInspectItemEventItems.InsertAsync(di);

                        lastEvent = itemEvent;
                    }

                    // Only the last created event is returned. A non-null but empty result list
                    // creates no event and returns null.
                    return lastEvent;
                }
                #endregion

                return await CreateEventAsync(input, GuidGenerator.Create(),es);
            }
        }

        private async Task<EventItemDto> CreateEventAsync(CreateEventInput input, Guid id, EventSource es)
        {
            using var uow = UnitOfWorkManager.Begin();
            #region 设置标题
            // A blank title is replaced with the dispatch unit's display name plus the count of
            // that unit's existing events, padded to five digits. For example, a unit "North" with
            // 42 events gives "North-00042". The count is taken before the new event is inserted,
            // and PadLeft never truncates, so 123456 stays six digits.
            if (input.Title.IsNullOrWhiteSpace())
            {
                var org = await _hdOrganizationUnitLookupAppService.GetAsync(input.DispatchOrganizationUnitId);
                var c = await _eventItemRepository.CountAsync(x => x.DispatchOrganizationUnitId == input.DispatchOrganizationUnitId);

                input.Title = $"{org.DisplayName}-{c.ToString().PadLeft(5, '0')}";
            }
            #endregion

            // The duty unit starts equal to the dispatch unit, while the duty user, time limit and
            // standard start empty. OccurTime falls back to Clock.Now when the input carries no
            // time.
            EventItem eventItem = new EventItem(id, es.TenantId)
            {
                Title = input.Title,
                Description = input.Description,
                TimeLimit = null,
                Submiter = input.Submiter,
                OccurTime = input.Time ?? Clock.Now,
                StandardId = null,
                EventSourceId = input.EventSourceId,
                DispatchOrganizationUnitId = input.DispatchOrganizationUnitId,
                DutyOrganizationUnitId = input.DispatchOrganizationUnitId,
                DutyUserId = null,
                Contacts = input.Contacts,
                LinkMan = input.LinkMan,
                SeverityLevel = input.SeverityLevel,
                ContactType = input.ContactType,
                EventIdentifer = input.EventIdentifer
            };
            #region 换算设备信息
            // Every extra property is stored on the entity under its camel-cased key. A key equal
            // to "DeviceId" in any letter case is also parsed as a Guid and the device is fetched,
            // and the entity's device id, device name and a deviceInfo property are set from it.
            if (input.ExtraProperties != null && input.ExtraProperties.Any())
            {
                foreach (var item in input.ExtraProperties)
                {
                    // A value that is not a Guid, or a failed device lookup, is logged and
                    // swallowed. The event is still created without device data, and the raw
                    // property is still stored by the line after the catch.
                    try
                    {
                        if (item.Key.ToLower() == "DeviceId".ToLower())
                        {
                            var deviceId = Guid.Parse(item.Value.Value);
                            var device = await _deviceAppService.GetAsync(deviceId);
                            eventItem.SetDeviceId(deviceId);
                            eventItem.SetDeviceName(device.Name);
                            eventItem.SetProperty("deviceInfo", new DeviceInfo
                            {

                                DeviceName = device?.Name,
                                DeviceCode = device?.Code,
                                DeviceId = device?.Id.ToString(),

                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("处理设备事件时出错");
                        Logger.LogException(ex);
                    }
                    eventItem.SetProperty(item.Key.ToCamelCase(), item.Value);
                }
            }

            #endregion
            // Exactly one default label is added to the input's own list: "其他" when no device id
            // was resolved, "设备异常" when one was. AddIfNotContains keeps the label from appearing
            // twice if the caller already supplied it.
            if (!eventItem.DeviceId.HasValue)
            {
                //添加其他的标签
                input.Labels.AddIfNotContains("其他");
            }

            if (eventItem.DeviceId.HasValue)
            {
                input.Labels.AddIfNotContains("设备异常");
            }
            //标签

            var itemEntity = await _eventItemManager.CreateAsync(eventItem);
            // This first save persists the new entity before labels and attachments are attached
            // to it. The save after them writes those links.
            await uow.SaveChangesAsync();
            if (input.Labels.Any())
            {
                await _eventItemManager.SetLabelsAsync(itemEntity, input.Labels.ToArray());
            }
            if (input.FileTokens.Any())
            {
                await _eventItemManager.SetAttachmentsAsync(itemEntity, input.FileTokens.ToArray());
            }

            await uow.SaveChangesAsync();
            // Labels are loaded explicitly so that MapToOutPutAsync reads the text of the labels
            // set just above.
            await _eventItemRepository.EnsureCollectionLoadedAsync(itemEntity, x => x.Labels);

            var eventDto = await MapToOutPutAsync(itemEntity);

            // The published message is built from the mapped DTO. When that DTO has a duty user,
            // the user's id is also added to the message's Users list.
            var eventEto = ObjectMapper.Map<EventItemDto, EventItemEto>(eventDto);
            if (eventEto.DutyUserId.HasValue) eventEto.Users.Add(eventEto.DutyUserId.Value);

            await _distributedEventBus.PublishAsync(eventEto);

            // The identity key is cached only after the message is published, with a five second
            // absolute expiry. This is the window that CheckEventIdentityAsync covers for repeated
            // creations.
            await EventItemNames.SetAsync(input.EventIdentity, new EventItemName { Title = input.EventIdentity }, new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(5) });
            await uow.SaveChangesAsync();

            // A whole-device inspection result adds one DeviceInspectResultEventItem row linking
            // the event to the device and its highest importance level.
            if (input.DeviceResult != null)
            {
                //设备巡检事件
                var di = new DeviceInspectResultEventItem(GuidGenerator.Create(),
                    eventItem.Id, input.DeviceResult.DeviceId, input.DeviceResult.DeviceName,
                    input.DeviceResult.MaxImportanceLevel,
                    eventItem.TenantId);
                await _deviceInspectResultEventItems.InsertAsync(di);
            }

            // The unit of work is completed only here, so an exception at any earlier step skips
            // completion.
            await uow.CompleteAsync();
            return eventDto;
        }

        /// <summary>
        /// 获取事件
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [UnitOfWork]
        [Authorize]
        public async Task<EventItemDto> GetAsync(Guid id)
        {
            // Returns null when no event has this id, through the null path of MapToOutPutAsync.
            var eventItem = await _eventItemManager.FindByIdAsync(id, true);
            return await MapToOutPutAsync(eventItem);
        }

        /// <summary>
        /// 忽略
        /// </summary>
        /// <param name="input"></param>
        [UnitOfWork]
        [Authorize("Esc.EventItem.Ignore")]
        public async Task IgnoreAsync(IgnoreEventInput input)
        {
            // Events are handled one by one. The first one that is missing or not Untreated throws
            // and stops the loop, so the items after it are not processed.
            foreach (var id in input.Items)
            {
                var entity = await _eventItemManager.FindByIdAsync(id, true);

                await AuthorizationService.CheckAsync(entity, EventItemOperations.Ignore);
                
                // Only Untreated events may be ignored. For example, a Processing event throws
                // with its title in the message, and a missing one throws with an empty title.
                if (entity == null || entity.Status != EventStatus.Untreated)
                {
                    throw new UserFriendlyException($"当前事件【{entity?.Title}】当前状态不允许忽略", logLevel: LogLevel.Warning);
                }

                entity.SetStatus(EventStatus.Ignore);
                await _eventItemManager.IgnoreAsync(entity);

                // One history record is written per ignored event, holding the event code, the
                // acting user and the Ignore message type.
                await CreateRecordAsync(entity.Code, $"【{CurrentUser.UserName}】忽略了事件【`{entity.Code}`】", "", CurrentUser.GetId(), EventRecordMessageType.Ignore, entity.Id.ToString());
            }
        }

        /// <summary>
        /// 合并事件
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("Esc.EventItem.Merge")]
        [UnitOfWork]
        public async Task MergeEventAsync(MergeEventInput input)
        {
            // The target event must exist and pass the Merge operation check before any change is
            // made.
            var topicEvent = await _eventItemManager.FindByIdAsync(input.ToEventItemId, true);
            if (topicEvent == null)
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.EventNotExist);
            }

            await AuthorizationService.CheckAsync(topicEvent, EventItemOperations.Merge);

            // The target is taken out of the child list so that it is never merged into itself.
            // RemoveAll drops every copy of its id.
            if (input.Children.Contains(input.ToEventItemId))
            {
                input.Children.RemoveAll(x => x == input.ToEventItemId);
            }

            // A non-blank Topic replaces the target's remark. A blank one leaves the remark as it
            // is.
            if (!input.Topic.IsNullOrWhiteSpace())
            {
                topicEvent.Remark = input.Topic;
                await _eventItemManager.UpdateAsync(topicEvent);
            }

            // The history record is written on the target only, and before MergeAsync runs.
            await CreateRecordAsync(topicEvent.Code, CurrentUser.UserName + "合并了事件！", "", CurrentUser.GetId(), EventRecordMessageType.Merge, topicEvent.Id.ToString());

            await _eventItemManager.MergeAsync(input.Children, input.ToEventItemId);
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize]
        [UnitOfWork]
        public async Task<PagedResultDto<EventItemDto>> GetListAsync(GetEventItemsInput input)
        {
            // The key includes the user id because the results depend on the current user through
            // the watching filter and tabs 1 and 7. On a cache hit the database is skipped, but
            // organization names are reloaded so that renamed units show their current names
            // within the ten second window.
            var key = $"{input.Key()}|{CurrentUser.Id}";
            var cachedData = await EventListCache.GetAsync(key);
            if (cachedData != null)
            {
                //再读取最新部门信息
                var organizationUnits = (await _hdOrganizationUnitLookupAppService.GetListAllAsync()).Items
                    .ToList();
                foreach (var eventItem in cachedData.Items)
                {
                    await SetOrganizationUnit(organizationUnits, eventItem);
                }

                return cachedData;
            }
            var result = new PagedResultDto<EventItemDto>();
            // This is the input's own list, so adding the single EventSourceId also changes the
            // input object.
            var eventSourceIds = input.EventSourceIds;
            if (input.EventSourceId != null)
            {
                eventSourceIds.AddIfNotContains(input.EventSourceId.Value);
            }


            var begin = input.BeginDate.Begin();
            var end = input.EndDate.End();
            var dutyUserId = input.DutyUserId;
            var copyToUserId = input.CopyToUserId;
            // Watching set to false removes the watcher filter. Null or true both filter by the
            // current user.
            var watchUserId = input.Watching == false ? null : CurrentUser.Id;
            var creator = input.Creator;
            var statuses = new List<EventStatus>();
            // TabIndex overrides Statuses. Tab 0 means no status filter; tab 1 means created by
            // the current user; tabs 2 to 6 mean Untreated, Processing, Ignore, Archiving and
            // DelayProcess; tab 7 means the current user as duty user with Untreated, Processing
            // or DelayProcess; tab 8 means Merged. Any other tab value leaves an empty list.
            if (input.TabIndex.HasValue)
            {
                switch (input.TabIndex)
                {
                    case 0:
                        //系统事件
                        statuses = null;
                        break;
                    case 1:
                        creator = CurrentUser.GetId();
                        statuses = null;
                        break;
                    case 2:
                        statuses.Add(EventStatus.Untreated);
                        break;
                    case 3:
                        statuses.Add(EventStatus.Processing);
                        break;
                    case 4:
                        statuses.Add(EventStatus.Ignore);
                        break;
                    case 5:
                        statuses.Add(EventStatus.Archiving);
                        break;
                    case 6:
                        statuses.Add(EventStatus.DelayProcess);
                        break;
                    case 7:
                        dutyUserId = CurrentUser.GetId();
                        statuses.Add(EventStatus.Untreated);
                        statuses.Add(EventStatus.Processing);
                        statuses.Add(EventStatus.DelayProcess);
                        break;
                    case 8:
                        statuses.Add(EventStatus.Merged);
                        break;
                }
            }
            else if (!input.Statuses.IsNullOrEmpty())
            {
                // Explicit statuses are used only when no tab is given. Otherwise the value stays
                // the empty list created above.
                statuses = input.Statuses;
            }

            var organizationUnitIds = input.OrganizationUnitIds.Distinct().ToList();
            // GetAll requires the Esc.Reports.Lookup permission and throws an authorization
            // exception without it. When the permission is granted, null is passed instead of the
            // unit list.
            if (input.GetAll)
            {
                if (!await AuthorizationService.IsGrantedAsync("Esc.Reports.Lookup"))
                {
                    Logger.LogInformation(L["YouMustHaveThePermissionOfReportLookup"]);
                    throw new AbpAuthorizationException(L["YouMustHaveThePermissionOfReportLookup"]);
                }
                organizationUnitIds = null;
            }
            else
            {
                // With IncludeChildOrgs, the units returned by GetListAllAsync for each requested
                // unit are appended, and the list is deduplicated afterwards. For example, [A]
                // where A returns B and C becomes [A, B, C].
                if (input.IncludeChildOrgs == true)
                {
                    foreach (var organizationUnitId in input.OrganizationUnitIds.Distinct())
                    {
                        var subs = await _hdOrganizationUnitLookupAppService.GetListAllAsync(organizationUnitId);
                        organizationUnitIds.AddRange(subs.Items.Select(x => x.Id).ToList());
                    }
                }
            }
            organizationUnitIds = organizationUnitIds?.Distinct().ToList();

            var labelIds = new List<Guid>();
            var labels = input.Labels;



            // WatchLabel appends the names of the labels the current user subscribes to, adding
            // them to the input's own label list. All names are then turned into the ids of the
            // labels that GetListByNamesAsync returns.
            if (input.WatchLabel)
            {
                var subs = await _eventItemSubscribeLabelRepository.GetListAsync(CurrentUser.GetId());
                if (!subs.IsNullOrEmpty())
                {
                    labels.AddRange(subs.Select(t => t.LableName));
                }
            }
            var lab = await _eventLabelManager.GetListByNamesAsync(labels.ToArray());
            labelIds = lab.Select(t => t.Id).ToList();

            // The single Severity is merged into Severities and duplicates are removed. For
            // example, [2, 3] plus 3 gives [2, 3].
            var levels = input.Severities.ToList();
            if (input.Severity != null)
            {
                levels.Add(input.Severity.Value);
            }
            levels = levels.Distinct().ToList();

            // The page query and the count query receive identical filters, so TotalCount
            // describes the same set that is being paged.
            var data = await _eventItemRepository.GetListAsync(input.Filter,
                begin, end, creator, dutyUserId, copyToUserId, watchUserId, input.DeviceId, input.IsDeferred, statuses, organizationUnitIds,
                eventSourceIds, levels, labelIds, true, input.Sorting, input.SkipCount, input.MaxResultCount);
            var count = await _eventItemRepository.GetCountAsync(input.Filter,
                begin, end, creator, dutyUserId, copyToUserId, watchUserId, input.DeviceId, input.IsDeferred, statuses, organizationUnitIds,
                eventSourceIds, levels, labelIds);
            // The organization list is fetched once here and shared by every DTO and child,
            // instead of being fetched once per item.
            result.Items = await MapToOutPutsAsync(data.ToList(), (await _hdOrganizationUnitLookupAppService.GetListAllAsync()).Items.ToList());
            result.TotalCount = count;

            //缓存结果
            await EventListCache.SetAsync(key, new EventItemCacheDto(count, result.Items.ToList()), new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(10) });

            return result;
        }

        /// <summary>
        /// 获取数量
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<long> GetListCountAsync(GetEventItemsInput input)
        {
            // Builds the same filters as GetListAsync but returns only the count and uses no
            // cache. Here creator starts as null instead of input.Creator, so only tab 1 restricts
            // by creator.
            var eventSourceIds = input.EventSourceIds;
            if (input.EventSourceId != null)
            {
                eventSourceIds.AddIfNotContains(input.EventSourceId.Value);
            }
            var begin = input.BeginDate.Begin();
            var end = input.EndDate.End();
            var dutyUserId = input.DutyUserId;
            var copyToUserId = input.CopyToUserId;
            var watchUserId = input.Watching == false ? null : CurrentUser.Id;
            var statuses = new List<EventStatus>();
            Guid? creator = null;
            if (input.TabIndex.HasValue)
            {
                switch (input.TabIndex)
                {
                    case 0:
                        //系统事件
                        statuses = null;
                        break;
                    case 1:
                        creator = CurrentUser.GetId();
                        statuses = null;
                        break;
                    case 2:
                        statuses.Add(EventStatus.Untreated);
                        break;
                    case 3:
                        statuses.Add(EventStatus.Processing);
                        break;
                    case 4:
                        statuses.Add(EventStatus.Ignore);
                        break;
                    case 5:
                        statuses.Add(EventStatus.Archiving);
                        break;
                    case 6:
                        statuses.Add(EventStatus.DelayProcess);
                        break;
                    case 7:
                        dutyUserId = CurrentUser.GetId();
                        statuses.Add(EventStatus.Untreated);
                        statuses.Add(EventStatus.Processing);
                        statuses.Add(EventStatus.DelayProcess);
                        break;
                    case 8:
                        statuses.Add(EventStatus.Merged);
                        break;
                }
            }
            else if (!input.Statuses.IsNullOrEmpty())
            {
                statuses = input.Statuses;
            }

            var organizationUnitIds = input.OrganizationUnitIds.Distinct().ToList();
            if (input.GetAll)
            {
                if (!await AuthorizationService.IsGrantedAsync("Esc.Reports.Lookup"))
                {
                    Logger.LogInformation(L["YouMustHaveThePermissionOfReportLookup"]);
                    throw new AbpAuthorizationException(L["YouMustHaveThePermissionOfReportLookup"]);
                }
                organizationUnitIds = null;
            }
            else
            {
                if (input.IncludeChildOrgs == true)
                {
                    foreach (var organizationUnitId in input.OrganizationUnitIds.Distinct())
                    {
                        var subs = await _hdOrganizationUnitLookupAppService.GetListAllAsync(organizationUnitId);
                        organizationUnitIds.AddRange(subs.Items.Select(x => x.Id).ToList());
                    }
                }
            }

            organizationUnitIds = organizationUnitIds?.Distinct().ToList();

            var labels = input.Labels;

            var labelIds = new List<Guid>();
            if (input.WatchLabel)
            {
                var subs = await _eventItemSubscribeLabelRepository.GetListAsync(CurrentUser.GetId());
                if (!subs.IsNullOrEmpty())
                {
                    labels.AddRange(subs.Select(t => t.LableName));
                }
            }
            labelIds = (await _eventLabelManager.GetListByNamesAsync(labels.ToArray())).Select(t => t.Id).ToList();

            var levels = input.Severities.ToList();
            if (input.Severity != null)
            {
                levels.Add(input.Severity.Value);
            }
            levels = levels.Distinct().ToList();

            return await _eventItemRepository.GetCountAsync(input.Filter,
                begin, end, creator, dutyUserId, copyToUserId, watchUserId, input.DeviceId, input.IsDeferred, statuses, organizationUnitIds,
                eventSourceIds, levels, labelIds);
        }

        /// <summary>
        /// 更新
        /// </summary>
        /// <param name="id"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("Esc.EventItem.Edit")]
        [UnitOfWork]
        public async Task<EventItemDto> UpdateAsync(Guid id, EditEventItemInput input)
        {
            // Editable fields are overwritten as a whole, so a null in the input clears the stored
            // value. The duty user comes from input.UserId, and the labels and attachments are
            // replaced by the input lists.
            var entity = await _eventItemManager.FindByIdAsync(id, true);
            if (entity == null)
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.EventNotExist);
            }

            entity.Title = input.Title;
            entity.TimeLimit = input.TimeLimit;
            entity.StandardId = input.StandardId;
            entity.Remark = input.Remark;
            entity.DutyOrganizationUnitId = input.DutyOrganizationUnitId;
            entity.DutyUserId = input.UserId;
            entity.Contacts = input.Contacts;
            entity.LinkMan = input.LinkMan;
            entity.SeverityLevel = input.SeverityLevel;

            await _eventItemManager.SetLabelsAsync(entity, input.Labels.ToArray());
            await _eventItemManager.SetAttachmentsAsync(entity, input.FileTokens.ToArray());
            entity = await _eventItemManager.UpdateAsync(entity);

            await CreateRecordAsync(entity.Code, $"【{CurrentUser.UserName}】编辑了事件【`{entity.Code}`】", "", CurrentUser.GetId(),
                EventRecordMessageType.Other, entity.Id.ToString());

            // The returned DTO is plain mapper output, without the labels, organization names,
            // watchers, orders or children that MapToOutPutAsync adds.
            return ObjectMapper.Map<EventItem, EventItemDto>(entity);
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [Authorize("Esc.EventItem.Edit")]
        [UnitOfWork]
        [Obsolete]
        public Task DeleteAsync(Guid id)
        {
            throw new NotSupportedException();
        }

        [Authorize]
        public async Task<EventItemDto> FindByCodeAsync(string eventCode)
        {
            // Looks the event up by its code and returns null when no event has that code.
            var eventItem = await _eventItemRepository.FindAsync(eventCode);
            return await MapToOutPutAsync(eventItem);
        }

        /// <summary>
        /// 处理记录
        /// </summary>
        /// <returns></returns>
        [UnitOfWork]
        [Authorize("Esc.EventItem.Handle")]
        public async Task HandleEventAsync(HandleEventInput input)
        {
            var eventItem = await _eventItemRepository.FindAsync(input.EventCode);

            await AuthorizationService.CheckAsync(eventItem, EventItemOperations.Handle);

            // An unknown event code makes this a no-op with no error.
            if (eventItem != null)
            {
                // A blank content falls back to a default message naming the user and the event
                // code.
                var content = input.Content.IsNullOrEmpty() ? $"【{CurrentUser.UserName}】对事件【`{eventItem.Code}`】添加处理记录！" : input.Content;
                await CreateRecordAsync(input.EventCode, content,
                    input.Remark, CurrentUser.GetId(),
                     input.MessageType, eventItem.Id.ToString(), input.Files);
                // The status becomes Processing whatever it was before, and this happens after the
                // record is written.
                eventItem.SetStatus(EventStatus.Processing);
                await _eventItemManager.UpdateAsync(eventItem);
            }
        }

        /// <summary>
        /// 处理完成
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("Esc.EventItem.Complete")]
        [UnitOfWork]
        public async Task CompleteAsync(CompleteEventInput input)
        {
            var eventItem = await _eventItemRepository.FindAsync(input.EventCode);
            // Completion is checked against the Handle operation, the same one that
            // HandleEventAsync uses.
            await AuthorizationService.CheckAsync(eventItem, EventItemOperations.Handle);

            if (eventItem != null)
            {
                // The record uses the End message type, and the caller's description is stored as
                // the remark.
                await CreateRecordAsync(input.EventCode, "【" + CurrentUser.UserName + "】标记了事件为【已处理】！",
                    input.Description, CurrentUser.GetId(),
                     EventRecordMessageType.End, eventItem.Id.ToString());

                // Closing is delegated to the close service with the current user, and the entity
                // is saved afterwards.
                await _eventItemCloseService.CloseAsync(eventItem,CurrentUser.GetId());
                await _eventItemManager.UpdateAsync(eventItem);
            }
        }

        /// <summary>
        /// 关注事件
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        [Authorize]
        public async Task WatchingEventAsync(string code)
        {
            // A missing code throws. CurrentUser.Id.Value needs a signed-in user, which the
            // Authorize attribute requires.
            var eventItem = await _eventItemManager.FindAsync(code) ?? throw new JalrizoUserFriendlyException(ErrorDescriber.EventNotExist);

            eventItem.WatchEvent(CurrentUser.Id.Value);
            await _eventItemManager.UpdateAsync(eventItem);

            await CreateRecordAsync(code, $"【{CurrentUser.UserName}】关注了事件【`{eventItem.Code}`】！", "", CurrentUser.GetId(), EventRecordMessageType.Watch, eventItem.Id.ToString());
        }

        /// <summary>
        /// 取消关注
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        [Authorize]
        public async Task UnWatchingEventAsync(string code)
        {
            var eventItem = await _eventItemManager.FindAsync(code);
            if (eventItem == null)
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.EventNotExist);
            }
            // Removes the current user from the watchers and writes a record with the same Watch
            // message type that watching uses.
            eventItem.UnWatch(CurrentUser.Id.Value);
            await _eventItemManager.UpdateAsync(eventItem);

            await CreateRecordAsync(code, $"【{CurrentUser.UserName}】取消关注了事件【`{eventItem.Code}`】！", "", CurrentUser.GetId(), EventRecordMessageType.Watch, eventItem.Id.ToString());
        }

        /// <summary>
        /// 浏览事件
        /// </summary>
        /// <param name="eventCode"></param>
        /// <returns></returns>
        public async Task BrowsedEventAsync(string eventCode)
        {
            // Records at most one Review reply per user and event. Later views find the existing
            // reply and add nothing. The message type is the enum's numeric value as a string, the
            // same form used in both the lookup and the insert.
            var eventItem = await _eventItemRepository.FindAsync(eventCode) ??
                            throw new JalrizoUserFriendlyException(ErrorDescriber.EventNotExist);
            var userId = CurrentUser.Id.Value;
            string messageType = ((byte)EventRecordMessageType.Review).ToString();
            var log = await _replyRepository.FirstOrDefaultAsync(x => x.PostId == eventItem.Id &&
                                                                      x.UserId == userId &&
                                                                      x.BusinessType == "Esc.Replying" &&
                                                                      x.MessageType == messageType);
            if (log == null)
            {
                var input = new CreateReplyInput
                {
                    BusinessType = "Esc.Replying",
                    PostId = eventItem.Id,
                    Text = "查看了该事件",
                    RepliedId = null,
                    Files = new List<string>(),
                    UserId = userId,
                    MessageType = messageType,
                    SysDesc = null,
                    ExtraProperties = new Dictionary<string, string>()
                };
                await _replyAppService.CreateAsync(input);
            }
        }

        /// <summary>
        /// 查询回复
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize]
        public async Task<PagedResultDto<ReplyDto>> GetHandleRecordAsync(GetHandleRecordDto input)
        {
            // A missing event returns an empty page instead of an error.
            var et = await _eventItemManager.FindAsync(input.EventCode);
            if (et == null)
            {
                return new PagedResultDto<ReplyDto>();
            }

            var replyInput = new GetRepliesInput
            {
                PostId = et.Id,
                BusinessType = "Esc.Replying",
                MessageType = input.MessageType == -1 ? null : input.MessageType.ToString(),
                SkipCount = input.SkipCount,
                MaxResultCount = input.MaxResultCount
            };

            return await _replyAppService.GetListAsync(replyInput);
        }

        /// <summary>
        /// 快捷创建
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize("Esc.EventItem.FastCreate")]
        public async Task<EventItemDto> CreateFastAsync(CreateEventInput input)
        {
            // The caller's source is replaced by the fast-create source, then the full CreateAsync
            // runs, including the duplicate check and the tenant switch.
            var es = await _eventSourceManager.GetFastCreateSourceAsync();

            if (es == null)
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.EventSourceNotExist);
            }

            input.EventSourceId = es.Id;

            return await CreateAsync(input);

        }

        private async Task CreateRecordAsync(string code, string sysDesc, string remark, Guid userId,
            EventRecordMessageType messageType = EventRecordMessageType.Event, string entityId = "",
            List<string> files = null)
        {
            // The remark goes into Content and sysDesc into SysDesc. Files default to null when
            // none are passed.
            await _eventRecordAppService.CreateEventRecordAsync(new CreateEventRecordDto
            {
                EventCode = code,
                Content = remark,
                SysDesc = sysDesc,
                UserId = userId,
                MessageType = messageType,
                Files = files,
                EntityId = entityId
            });
        }

        /// <summary>
        /// 创建工单
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [UnitOfWork]
        public async Task CreateOrderAsync(CreateOrderDto input)
        {
            await _eventItemManager.GetByCodeAsync(input.EventCode);

            // The order is created by the manager, then recorded with the order code as the entity
            // id.
            await _eventItemManager.CreateOrderAsync(input.EventCode, input.OrderCode, input.OrderTitle);
            await CreateRecordAsync(input.EventCode,
                $"【{CurrentUser.UserName}】创建了工单【`{input.OrderCode}`】！", "", CurrentUser.GetId(), EventRecordMessageType.Order, input.OrderCode);
        }

        /// <summary>
        /// 更新工单状态
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public async Task<IList<EventItemOrderDto>> UpdateOrderAsync(string code)
        {
            IList<EventItemOrderDto> result = new List<EventItemOrderDto>();
            var eventItem = await _eventItemManager.FindAsync(code);
            if (eventItem == null)
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.EventNotExist);
            }

            try
            {
                // An empty Esc.OrderCallbackUrl setting returns an empty list without contacting
                // anything. Otherwise the remote order states are copied onto the event's matching
                // orders.
                var url = await SettingProvider.GetOrNullAsync("Esc.OrderCallbackUrl");
                if (!url.IsNullOrEmpty())
                {
                    var orders = await _eventingRemoteService.UpdateOrderAsync(url, eventItem.Id);
                    result = orders.Select(x => new EventItemOrderDto
                        { EventCode = code, OrderCode = x.OrderCode, OrderTitle = x.OrderTitle, OrderStatu = x.OrderStatu })
                        .ToList();
                    foreach (var e in result)
                    {
                        eventItem.UpdateOrderStatus(e.OrderCode, e.OrderTitle, e.OrderStatu);
                    }


                }
            }
            catch (Exception e)
            {
                // Any failure in fetching or applying the orders is logged and swallowed, and the
                // result is returned as far as it was built.
                Logger.LogWarning(e, "同步工单出错：");
            }

            return result;
        }

        /// <summary>
        /// 更新事件数
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="tenantId"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public async Task<EventItemDto> UpdateEventCountAsync(Guid eventId, Guid? tenantId, int count, DateTime? time = null)
        {
            // Runs in the given tenant and returns null when the event is not found there.
            using (CurrentTenant.Change(tenantId))
            {
                var eventItem = await _eventItemRepository.FindByIdAsync(eventId);
                if (eventItem == null)
                {
                    return null;
                }

                // Sets the count and moves OccurTime to the given time or to now, and then returns
                // plain mapper output.
                eventItem.SetEventSumCount(count);
                eventItem.OccurTime = time ?? Clock.Now;

                eventItem = await _eventItemRepository.UpdateAsync(eventItem);

                return ObjectMapper.Map<EventItem, EventItemDto>(eventItem);
            }
        }

      

        /// <summary>
        /// 复制给多个用户
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task CopyToAsync(EventCopyToUserDto input)
        {
            var eventEntity = await _eventItemManager.FindAsync(input.EventCode);
            if (eventEntity != null)
            {
                //加载子节点
                await _eventItemRepository.EnsureCollectionLoadedAsync(eventEntity,x=>x.CopyToUsers);
                foreach (var user in input.Users)
                {
                    eventEntity.CopyToUser(user);
                }

                await _eventItemRepository.UpdateAsync(eventEntity);
            }
        }

        /// <summary>
        /// 事件转TODO
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task ConvertTodoAsync(EventItemConvertTodoDto input)
        {
            var eventItem = await _eventItemRepository.FindAsync(input.EventItemId);
            if (eventItem != null)
            {
                var source = await _todoItemSourceAppService.GetByNameAsync("事件中心");

                var deviceCode = "";
                // The device code stays an empty string when no device id is given or the lookup
                // throws, and becomes null when the lookup returns no device.
                if (input.DeviceId.HasValue)
                {
                    try
                    {
                        var device = await _deviceAppService.GetAsync(input.DeviceId.Value);
                        deviceCode = device?.Code;
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e);
                    }
                }

                var todoItem = await _todoItemAppService.CreateAsync(new CreateTodoItemDto
                {
                    Title = input.Title,
                    Description = input.Description,
                    PBeginTime = input.BeginTime,
                    PEndTime = input.EndTime,
                    DutyOrganizationUnit = input.OrganizationUnitId,
                    DutyOfficer = input.UserId,
                    SourceToken = source.Token,
                    SourceData = input.EventItemId.ToString(),
                    DeviceCode = deviceCode
                });

                var et = await _eventItemTodoRepository.InsertAsync(new EventItemTodo(GuidGenerator.Create(), todoItem.Id, input.Title));
                eventItem.TodoId = et.Id;
                eventItem.SetStatus(EventStatus.DelayProcess);
                await _eventItemRepository.UpdateAsync(eventItem);

                await CreateRecordAsync(eventItem.Code, "【" + CurrentUser.UserName + "】推迟了事件", "",
                    CurrentUser.GetId(), EventRecordMessageType.Event, todoItem.Id.ToString());
            }
        }

        /// <summary>
        /// 关联设备的事件
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<DeviceEventOutput>> GetEventsByDeviceAsync(GetEventItemsInput input)
        {
            // Builds the same filters as GetListCountAsync, including creator starting as null,
            // but queries the device-joined repository methods.
            var eventSourceIds = input.EventSourceIds;
            if (input.EventSourceId != null)
            {
                eventSourceIds.AddIfNotContains(input.EventSourceId.Value);
            }


            var begin = input.BeginDate.Begin();
            var end = input.EndDate.End();
            var dutyUserId = input.DutyUserId;
            var copyToUserId = input.CopyToUserId;
            var watchUserId = input.Watching == false ? null : CurrentUser.Id;
            var statuses = new List<EventStatus>();
            Guid? creator = null;
            if (input.TabIndex.HasValue)
            {
                switch (input.TabIndex)
                {
                    case 0:
                        //系统事件
                        statuses = null;
                        break;
                    case 1:
                        creator = CurrentUser.GetId();
                        statuses = null;
                        break;
                    case 2:
                        statuses.Add(EventStatus.Untreated);
                        break;
                    case 3:
                        statuses.Add(EventStatus.Processing);
                        break;
                    case 4:
                        statuses.Add(EventStatus.Ignore);
                        break;
                    case 5:
                        statuses.Add(EventStatus.Archiving);
                        break;
                    case 6:
                        statuses.Add(EventStatus.DelayProcess);
                        break;
                    case 7:
                        dutyUserId = CurrentUser.GetId();
                        statuses.Add(EventStatus.Untreated);
                        statuses.Add(EventStatus.Processing);
                        statuses.Add(EventStatus.DelayProcess);
                        break;
                    case 8:
                        statuses.Add(EventStatus.Merged);
                        break;
                }
            }
            else if (!input.Statuses.IsNullOrEmpty())
            {
                statuses = input.Statuses;
            }

            var organizationUnitIds = input.OrganizationUnitIds.Distinct().ToList();
            if (input.GetAll)
            {
                if (!await AuthorizationService.IsGrantedAsync("Esc.Reports.Lookup"))
                {
                    Logger.LogInformation(L["YouMustHaveThePermissionOfReportLookup"]);
                    throw new AbpAuthorizationException(L["YouMustHaveThePermissionOfReportLookup"]);
                }
                organizationUnitIds = null;
            }
            else
            {
                if (input.IncludeChildOrgs == true)
                {
                    foreach (var organizationUnitId in input.OrganizationUnitIds.Distinct())
                    {
                        var subs = await _hdOrganizationUnitLookupAppService.GetListAllAsync(organizationUnitId);
                        organizationUnitIds.AddRange(subs.Items.Select(x => x.Id).ToList());
                    }
                }
            }

            organizationUnitIds = organizationUnitIds?.Distinct().ToList();

            var labelIds = new List<Guid>();
            var labels = input.Labels;

            if (input.WatchLabel)
            {
                var subs = await _eventItemSubscribeLabelRepository.GetListAsync(CurrentUser.GetId());
                if (!subs.IsNullOrEmpty())
                {
                    labels.AddRange(subs.Select(t => t.LableName));
                }
            }

            var lab = await _eventLabelManager.GetListByNamesAsync(labels.ToArray());
            labelIds = lab.Select(t => t.Id).ToList();

            var levels = input.Severities.ToList();
            if (input.Severity != null)
            {
                levels.Add(input.Severity.Value);
            }
            levels = levels.Distinct().ToList();

            var data = await _eventItemRepository.GetListWithDeviceAsync(input.Filter,
                begin, end, creator, dutyUserId, copyToUserId, watchUserId, input.DeviceId, input.IsDeferred, statuses, organizationUnitIds,
                eventSourceIds, levels, labelIds, true, input.Sorting, input.SkipCount, input.MaxResultCount);
            var count = await _eventItemRepository.GetCountWithDeviceAsync(input.Filter,
                begin, end, creator, dutyUserId, copyToUserId, watchUserId, input.DeviceId, input.IsDeferred, statuses, organizationUnitIds,
                eventSourceIds, levels, labelIds);

            var results = new List<DeviceEventOutput>();
            foreach (var et in data)
            {
                // Each row is mapped separately without a shared organization list, so each
                // mapping fetches the full unit list on its own.
                results.Add(await GetDeviceEventDto(et));
            }

            return new PagedResultDto<DeviceEventOutput>(count, results);
        }

        private async Task<DeviceEventOutput> GetDeviceEventDto(EventItemWithDevice data)
        {
            return new DeviceEventOutput()
            {
                DeviceId = data.DeviceId,
                DeviceName = data.DeviceName,
                InspectItemId = data.InspectItemId,
                InspectItemName = data.InspectItemName,
                Item = await MapToOutPutAsync(data.Item)
            };
        }

        /// <summary>
        /// 获取设备事件列表
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<DeviceEventItemDto>> GetDeviceListAsync(GetDeviceListRequestDto input)
        {
            // The repository takes MaxResultCount before SkipCount, an order opposite to the list
            // queries above.
            var devices = await _deviceEventItemRepository.GetDeviceListAsync(input.Filter, input.MaxResultCount,
                input.SkipCount);
            return new PagedResultDto<DeviceEventItemDto>(await _deviceEventItemRepository.GetDeviceCountAsync(input.Filter),
                ObjectMapper.Map<List<DeviceEventItem>, List<DeviceEventItemDto>>(devices));
        }

        [Authorize]
        public async Task UpdateEventLabelsAsync(UpdateEventLabelsInput input)
        {
            // The event must exist. Its Labels are loaded so that AddLabel and RemoveLabel work
            // against the current set.
            var eventItem = await _eventItemRepository.GetAsync(input.EventId);
            await _eventItemRepository.EnsureCollectionLoadedAsync(eventItem, x => x.Labels);
            foreach (var item in input.Labels)
            {
                // Every name is created as a label if it is missing, even for Delete. An Action
                // that is neither Add nor Delete still creates the labels but changes nothing on
                // the event.
                var label = await _eventLabelManager.CreateIfNotExistAsync(item);
                if (input.Action == UpdateEventLabelsActions.Add)
                {
                    //添加
                    eventItem.AddLabel(label);
                }
                if (input.Action == UpdateEventLabelsActions.Delete)
                {
                    eventItem.RemoveLabel(label.Id);
                }
                // Saves after each label instead of once at the end, so the changes made for
                // earlier names are already saved if a later name fails.
                await _eventItemRepository.UpdateAsync(eventItem, true);
            }
        }

        /// <summary>
        /// 是否已经存在
        /// </summary>
        /// <param name="eventIdentifer"></param>
        /// <returns></returns>
        public async Task<bool> IsExistedAsync(string eventIdentifer)
        {
            // Events with an empty identifier are excluded, so an empty or null argument never
            // counts as existing.
            return await AsyncExecuter.FirstOrDefaultAsync((await _eventItemRepository.GetQueryableAsync())
                   .Where(x => !string.IsNullOrEmpty(x.EventIdentifer) && x.EventIdentifer == eventIdentifer)) != null;
        }

        public async Task<EventItemDto> FindByIdentiferAsync(string eventIdentifer)
        {
           // When several events share the identifier, the one with the latest OccurTime is
           // returned.
           var eventItem = await AsyncExecuter.FirstOrDefaultAsync((await _eventItemRepository.GetQueryableAsync())
                .Where(x => !string.IsNullOrEmpty(x.EventIdentifer) && x.EventIdentifer == eventIdentifer).OrderByDescending(x=>x.OccurTime));
           return await MapToOutPutAsync(eventItem);
        }

        /// <summary>
        /// 事件的状态
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<ListResultDto<EventItemAuditRecordDto>> GetAuditRecordListAsync(GetAuditRecordsRequestDto input)
        {
            // Returns all audit records of the event, narrowed to one audit instance when an id is
            // given, oldest AuditDate first.
            var records = await AsyncExecuter.ToListAsync((await _eventItemAuditRecordRepository.GetQueryableAsync()).Where(x => x.EventItemId == input.EventItemId)
                .WhereIf(!input.CurrentAuditInstanceId.IsNullOrWhiteSpace(), x => x.AuditInstanceId == input.CurrentAuditInstanceId)
                .OrderBy(x => x.AuditDate));

            return new ListResultDto<EventItemAuditRecordDto>(ObjectMapper.Map<List<EventItemAuditRecord>, List<EventItemAuditRecordDto>>(records));
        }
    }
}
