/*
 * Maps an EventItem to EventItemDto, then fills derived fields the object mapper leaves out. These
 * are unit display names, label texts, file tokens, the status name, watchers, orders and merged
 * children. Merged children are mapped by calling the same method recursively.
 */
using System.Linq;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using DataPipeline.Application.Contracts.Users;
using Volo.Abp.DependencyInjection;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Threading;
using Volo.Abp.Users;

namespace Jalrizo.Esc.Eventing
{
    /// <summary>
    /// 事件项目的辅助类
    /// </summary>
    public class EventItemHelper : ITransientDependency
    {
        private readonly IHdOrganizationUnitLookupAppService _hdOrganizationUnitLookupAppService;

        public IObjectMapper ObjectMapper { get; }

        public EventItemHelper(
            IHdOrganizationUnitLookupAppService hdOrganizationUnitLookupAppService, 
            IObjectMapper objectMapper)
        {
            this._hdOrganizationUnitLookupAppService = hdOrganizationUnitLookupAppService;
            this.ObjectMapper = objectMapper;
        }
        public EventItemDto MapToDto(EventItem eventItem)
        {
            if (eventItem == null)
            {
                return null;
            }
            var dto = ObjectMapper.Map<EventItem, EventItemDto>(eventItem);
                // Any exception from the unit lookup or name matching is swallowed. Both display
                // names then keep whatever the mapper set, and mapping continues.
                try
                {
                    // The full unit list is fetched synchronously on every call, including once
                    // for each recursively mapped child.
                    var orgUnits = AsyncHelper.RunSync(() => this._hdOrganizationUnitLookupAppService.GetListAllAsync());
                    // FirstOrDefault with ?. gives null when the id is not in the list.
                    dto.DutyOrganizationUnit = orgUnits.Items.FirstOrDefault(x => x.Id == dto.DutyOrganizationUnitId)?.DisplayName;
                    dto.DispatchOrganizationUnit = orgUnits.Items.FirstOrDefault(x => x.Id == dto.DispatchOrganizationUnitId)?.DisplayName;
            }
                catch (System.Exception)
                {
                }

                dto.Labels = eventItem.Labels.Select(x => x.Label.Text).ToList();
                dto.FileTokens = eventItem.Attachments.Select(x => x.FileToken).ToList();
                // Enum.GetName returns null when Status matches no named member of EventStatus.
                dto.StatusDisplay = System.Enum.GetName(typeof(EventStatus), dto.Status);
                // WatchingUsers and Orders are assigned only when their collections are non-empty;
                // otherwise they keep the mapper's value.
                if (eventItem.ItemWatches.Any())
                {
                    dto.WatchingUsers = eventItem.ItemWatches.Select(x => x.UserId).ToList();
                }
                if (eventItem.Orders.Any())
                {
                    dto.Orders = eventItem.Orders.Select(x => new EventOrderDto()
                    {
                        OrderCode = x.OrderCode,
                        OrderTitle = x.OrderTitle,
                        Status = x.Statu
                    }).ToList();

                }
                if (eventItem.Merges.Any())
                {
                    // Each merged child goes through MapToDto again, so the nesting depth follows
                    // the chain of Merges.
                    dto.Children = eventItem.Merges.Select(x => MapToDto(x.Child)).ToList();
                }
            return dto;
        }
    }
}
