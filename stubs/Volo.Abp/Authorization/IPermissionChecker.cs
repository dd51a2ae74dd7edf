// Stand-in for Volo.Abp.Authorization.Abstractions: the permission checker contract.
using System.Security.Claims;

namespace Volo.Abp.Authorization.Permissions;

public interface IPermissionChecker
{
    Task<bool> IsGrantedAsync(string name);
    Task<bool> IsGrantedAsync(ClaimsPrincipal principal, string name);
}
