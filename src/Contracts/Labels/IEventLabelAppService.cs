/*
 * Lists event labels by a text filter, unpaged, as a ListResultDto.
 */
using Jalrizo.Esc.Labels.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrizo.Esc.Labels;

public interface IEventLabelAppService : IApplicationService
{
    Task<ListResultDto<EventLabelDto>> GetListAsync(GetLabelsInput input);
}
