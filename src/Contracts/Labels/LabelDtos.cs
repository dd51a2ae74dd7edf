/*
 * A label as an id with its text, and the filter used to list labels.
 */
using Volo.Abp.Application.Dtos;

namespace Jalrizo.Esc.Labels.Dtos;

public class EventLabelDto : EntityDto<Guid>
{
    public string Text { get; set; }
}

public class GetLabelsInput
{
    public string Filter { get; set; }
}
