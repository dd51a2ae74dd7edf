/*
 * Arguments for the discussion channel job, built by the entity change handler.
 */
namespace Jalrizo.Esc.WebChats;

public class EventItemWebChatChannelBackgroundArgs
{
    public Guid EventItemId { get; set; }
    public List<Guid> OrganizationUnits { get; set; }
    public string ChannelId { get; set; }
    public Guid? TenantId { get; set; }
}
