/*
 * Returns one page of events that match a filter text and device id, mapping each entity through
 * EventItemHelper.MapToDto.
 */
using Jalrizo.Esc.Eventing;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using DataPipeline.Application.Contracts.Users;
using Microsoft.AspNetCore.Authorization;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using System.Linq;
using System;

namespace Jalrizo.Esc.Eventing
{
    /// <summary>
    /// 事件搜索
    /// </summary>
    
    public class EventItemSearchingAppService : EscAppService, IEventItemSearchingAppService
    {
        private readonly IEventItemReadOnlyRepository _eventItemReadOnlyRepository;

        public EventItemSearchingAppService(IEventItemReadOnlyRepository eventItemReadOnlyRepository)
        {
            _eventItemReadOnlyRepository = eventItemReadOnlyRepository;
        }

        /// <summary>
        /// 获取所有事件
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize]
        public async Task<PagedResultDto<EventItemDto>> GetListAsync(EventItemListRequestDto input)
        {
            // The count and the page use the same filter and device id, so totalCount covers the
            // whole filtered set while the items are limited by skip and max. For example, 45
            // matches with skip 40 and max 10 give 5 items and a total of 45.
            var totalCount = await this._eventItemReadOnlyRepository.GetCountAsync(
                filterText: input.Filter,
               deviceId: input.DeviceId);

            var items = await this._eventItemReadOnlyRepository.SearchAsync(
                filterText: input.Filter,
                deviceId: input.DeviceId,
                sorting: input.Sorting,
                skipCount: input.SkipCount,
                maxResultCount: input.MaxResultCount);

            // Each entity goes through MapToDto, which does its own organization unit lookup per
            // item.
            return new PagedResultDto<EventItemDto>(totalCount, items.Select(x=> this.EventItemHelper.MapToDto(x)).ToList());
        }
    }
}
