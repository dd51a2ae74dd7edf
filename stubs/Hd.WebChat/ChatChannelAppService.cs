// Stand-in for Hd.WebChat: channels and their members kept in memory (not served over HTTP).
using System.Collections.Concurrent;
using Hd.WebChat.Chat;
using Hd.WebChat.Users;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;

namespace Hd.WebChat;

public class ChatChannelAppService : IChatChannelAppService, ISingletonDependency
{
    private readonly ConcurrentDictionary<Guid, (ChatChannelDto Channel, HashSet<Guid> Members)> _channels = new();

    public async Task<ChatChannelDto> CreateAsync(CreateChannelDto input)
    {
        var channel = new ChatChannelDto { Id = Guid.NewGuid(), Name = input.Name, Description = input.Description };
        _channels[channel.Id] = (channel, [.. input.InitUsers ?? []]);
        return channel;
    }

    public async Task JoinAsync(Guid channelId, UserListDto input)
    {
        if (!_channels.TryGetValue(channelId, out var channel))
            throw new EntityNotFoundException(typeof(ChatChannelDto), channelId);
        lock (channel.Members)
            channel.Members.UnionWith(input.UserIds ?? []);
    }
}
