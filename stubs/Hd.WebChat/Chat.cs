// Stand-in for Hd.WebChat: chat channel contract and DTOs.
using Hd.WebChat.Users;

namespace Hd.WebChat.Chat;

public class CreateChannelDto
{
    public string Name { get; set; }
    public string Description { get; set; }
    public int UserCountLimit { get; set; }
    public List<Guid> InitUsers { get; set; }
}

public class ChatChannelDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
}

public interface IChatChannelAppService
{
    Task<ChatChannelDto> CreateAsync(CreateChannelDto input);
    Task JoinAsync(Guid channelId, UserListDto input);
}
