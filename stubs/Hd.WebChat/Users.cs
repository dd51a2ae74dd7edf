// Stand-in for Hd.WebChat: user list DTO.
namespace Hd.WebChat.Users;

public class UserListDto
{
    public List<Guid> UserIds { get; set; }
}
