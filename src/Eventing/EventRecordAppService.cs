/*
 * Records a message against an event item as a reply. It looks up the event item by its code and
 * raises a user-facing error when none is found. Otherwise it posts the content, files, user,
 * message type and extra properties as a reply whose post id is the event item's Id.
 */
using Hd.Replying.Replies;
using Hd.AbpExtensions.ErrorCodes;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using System.Collections.Generic;

namespace Jalrizo.Esc.Eventing;

public class EventRecordAppService : EscAppService, IEventRecordAppService
{
    private readonly IReplyAppService _replyAppService;
    private readonly IEventItemRepository _eventItemRepository;

    public EventRecordAppService(IReplyAppService replyAppService, IEventItemRepository eventItemRepository)
    {
        _replyAppService = replyAppService;
        _eventItemRepository = eventItemRepository;
    }

    public async Task CreateEventRecordAsync(CreateEventRecordDto input)
    {
        var eventItem = await _eventItemRepository.FindAsync(input.EventCode, true);
        if (eventItem == null)
        {
            throw new JalrizoUserFriendlyException(ErrorDescriber.EventNotExist);
        }

        var extension = input.ExtraProperties;
        // The entity id reaches the reply only inside the extra-property collection, and only when
        // a non-empty id is given.
        if (!string.IsNullOrEmpty(input.EntityId))
        {
            extension.Add("EntityId", input.EntityId);
        }

        // The reply hangs directly on the event item under a fixed business type with no parent
        // reply. A null file list is sent as an empty list. The message type enum goes out as its
        // numeric value in text, so a member whose value is 2 is sent as "2".
        var memo = new CreateReplyInput
        {
            BusinessType = "Esc.Replying",
            PostId = eventItem.Id,
            Text = input.Content,
            RepliedId = null,
            Files = input.Files ?? new List<string>(),
            UserId = input.UserId,
            MessageType = ((int)input.MessageType).ToString(),
            SysDesc = input.SysDesc,
            ExtraProperties = extension
        };
        await _replyAppService.CreateAsync(memo);
    }
}
