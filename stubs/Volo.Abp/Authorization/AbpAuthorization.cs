// Stand-in for Volo.Abp.Authorization: authorization service over the current principal, permission policies.
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Modularity;
using Volo.Abp.Security.Claims;

namespace Volo.Abp.Authorization;

public class AbpAuthorizationException(string message = null)
    : AbpException(message ?? "Authorization failed! Given policy has not granted.");

public interface IAbpAuthorizationService : IAuthorizationService
{
    ClaimsPrincipal CurrentPrincipal { get; }
}

public class AbpAuthorizationService(IAuthorizationPolicyProvider policyProvider, IAuthorizationHandlerProvider handlers,
    ILogger<DefaultAuthorizationService> logger, IAuthorizationHandlerContextFactory contextFactory,
    IAuthorizationEvaluator evaluator, IOptions<AuthorizationOptions> options, ICurrentPrincipalAccessor principalAccessor)
    : DefaultAuthorizationService(policyProvider, handlers, logger, contextFactory, evaluator, options), IAbpAuthorizationService
{
    public ClaimsPrincipal CurrentPrincipal => principalAccessor.Principal ?? new ClaimsPrincipal(new ClaimsIdentity());
}

public class PermissionRequirement(string permissionName) : IAuthorizationRequirement
{
    public string PermissionName { get; } = permissionName;
}

public class PermissionRequirementHandler(IPermissionChecker permissionChecker) : AuthorizationHandler<PermissionRequirement>
{
    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, PermissionRequirement requirement)
    {
        if (await permissionChecker.IsGrantedAsync(context.User, requirement.PermissionName))
            context.Succeed(requirement);
    }
}

// A policy name that is not a registered policy is a permission name.
public class AbpAuthorizationPolicyProvider(IOptions<AuthorizationOptions> options) : DefaultAuthorizationPolicyProvider(options)
{
    /// <summary>
    /// This stub turns any unknown name into a permission requirement, while ABP builds a policy
    /// only for a name defined as a permission and otherwise returns null.
    /// </summary>
    public override async Task<AuthorizationPolicy> GetPolicyAsync(string policyName) =>
        await base.GetPolicyAsync(policyName)
        ?? new AuthorizationPolicyBuilder().AddRequirements(new PermissionRequirement(policyName)).Build();
}

public class AbpAuthorizationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        services.AddAuthorizationCore();
        services.Replace(ServiceDescriptor.Singleton<IAuthorizationPolicyProvider, AbpAuthorizationPolicyProvider>());
        services.Replace(ServiceDescriptor.Transient<IAuthorizationService, AbpAuthorizationService>());
        services.AddTransient<IAbpAuthorizationService>(sp => (IAbpAuthorizationService)sp.GetRequiredService<IAuthorizationService>());
        services.AddTransient<IAuthorizationHandler, PermissionRequirementHandler>();
    }
}
