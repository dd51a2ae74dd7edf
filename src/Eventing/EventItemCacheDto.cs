/*
 * A paged result of event item DTOs with a total count; it adds only constructors that forward to
 * PagedResultDto.
 */
using System.Collections.Generic;
using Volo.Abp.Application.Dtos;

namespace Jalrizo.Esc.Eventing
{
    public class EventItemCacheDto : PagedResultDto<EventItemDto>
    {
        public EventItemCacheDto():base()
        {

        }

        public EventItemCacheDto(long totalCount, IReadOnlyList<EventItemDto> items) : base(totalCount, items)
        {

        }
    }
}
