/*
 * Defines the AutoMapper maps from entities to their DTOs and entity transfer objects, plus one
 * map from a DTO back to its entity and one from a DTO on to a transfer object. The mapper leaves
 * ignored members at their defaults, so whoever maps must fill them in afterwards if they are
 * needed.
 */
using AutoMapper;
using Jalrizo.Esc.Eventing;
using Jalrizo.Esc.Eventing.ETOs;
using Jalrizo.Esc.Push;
using Jalrizo.Esc.Sources;
using Jalrizo.Esc.Standards;
using Jalrizo.Esc.Transfers;
using Volo.Abp.AutoMapper;

namespace Jalrizo.Esc;

public class EscApplicationAutoMapperProfile : Profile
{
    public EscApplicationAutoMapperProfile()
    {
        // Mapped both ways, so a standard DTO can be turned back into an entity.
        CreateMap<EventStandard, EventStandardDto>();
        CreateMap<EventStandardDto, EventStandard>();
        CreateMap<EventSource, EventSourceListDto>()
            .ForMember(m => m.DispatchOrganizationUnitDisplay, x => x.Ignore());
        CreateMap<EventSource, EventSourceDto>()
            .ForMember(m => m.DispatchOrganizationUnitDisplay, x => x.Ignore());
        // These members are not copied from the entity; after mapping they hold defaults until the
        // caller sets them.
        CreateMap<EventItem, EventItemDto>()
            .ForMember(x => x.Labels, x => x.Ignore())
            .ForMember(x => x.FileTokens, x => x.Ignore())
            .ForMember(x => x.Orders, x => x.Ignore())
            .ForMember(x => x.DispatchOrganizationUnit, x => x.Ignore())
            .ForMember(x => x.DutyOrganizationUnit, x => x.Ignore())
            .ForMember(x => x.StatusDisplay, x => x.Ignore())
            .ForMember(x => x.WatchingUsers, x => x.Ignore())
            .ForMember(x => x.Children, x => x.Ignore())
            .Ignore(x => x.OrderTitles)
            ;

        CreateMap<EventTransfer, EventTransferDto>();
        CreateMap<EventPushItem, EventPushItemDto>();
        CreateMap<EventPushRecord, EventPushRecordDto>();

        // Users is not copied from the DTO and stays unset on the transfer object.
        CreateMap<EventItemDto, EventItemEto>()
            .ForMember(x => x.Users, x => x.Ignore());

        CreateMap<EventItemTodo, EventItemTodoDto>();
        CreateMap<EventItemSubscribeLabel, EventItemSubscribeLabelDto>();
        CreateMap<DeviceEventItem, DeviceEventItemDto>();
        
        CreateMap<EventItem, EventItemEntityEto>();
        CreateMap<EventItemOrder, EventItemOrderEto>();
        CreateMap<EventItemAuditRecord, EventItemAuditRecordDto>();
    }
}
