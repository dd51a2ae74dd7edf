// Stand-in for Volo.Abp.Authorization: IsGrantedAsync/CheckAsync over the current principal.
using System.Security.Claims;
using Volo.Abp.Authorization;

namespace Microsoft.AspNetCore.Authorization;

public static class AbpAuthorizationServiceExtensions
{
    static ClaimsPrincipal Principal(IAuthorizationService s) =>
        (s as IAbpAuthorizationService)?.CurrentPrincipal ?? new ClaimsPrincipal(new ClaimsIdentity());

    public static async Task<bool> IsGrantedAsync(this IAuthorizationService s, string policyName) =>
        (await s.AuthorizeAsync(Principal(s), policyName)).Succeeded;

    public static async Task CheckAsync(this IAuthorizationService s, object resource, IAuthorizationRequirement requirement)
    {
        if (!(await s.AuthorizeAsync(Principal(s), resource, requirement)).Succeeded)
            throw new AbpAuthorizationException();
    }
}
