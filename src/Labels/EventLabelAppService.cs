/*
 * Returns event labels chosen by a text filter as a flat list, with no paging or total count. Each
 * label is reduced to its Id and Text.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper.Internal;
using Jalrizo.Esc.Labels.Dtos;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;

namespace Jalrizo.Esc.Labels;

[Authorize]
public class EventLabelAppService :EscAppService,IEventLabelAppService
{
    private readonly IEventLabelRepository _eventLabelRepository;

    public EventLabelAppService(IEventLabelRepository eventLabelRepository)
    {
        _eventLabelRepository = eventLabelRepository;
    }

    /// <summary>
    /// The repository applies the filter. Each entity is then hand-mapped to a DTO rather than
    /// through the object mapper.
    /// </summary>
    public async Task<ListResultDto<EventLabelDto>> GetListAsync(GetLabelsInput input)
    {
        var list = await _eventLabelRepository.FilterAsync(input.Filter);
        return new ListResultDto<EventLabelDto>(list.Select(x => {
            return new EventLabelDto()
            {
              Id  = x.Id,
              Text = x.Text
            };
        }).ToList());

    }
}
