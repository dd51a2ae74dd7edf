// Stand-in for Volo.Abp.AspNetCore.Mvc: app services served as MVC controllers, one unit of work per request, JSON errors.
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Volo.Abp.Application;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.Modularity;

namespace Volo.Abp.AspNetCore.Mvc;

[DependsOn(typeof(AbpDddApplicationModule), typeof(AbpAuthorizationModule))]
public class AbpAspNetCoreMvcModule : AbpModule
{
    public override void PostConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        // This stub serves every registered concrete ApplicationService subclass that
        // RemoteService does not disable, while ABP serves only services from assemblies added
        // through ConventionalControllers.Create.
        var served = services
            .Where(d => !d.IsKeyedService && d.ImplementationType is { IsAbstract: false } t && t.IsSubclassOf(typeof(ApplicationService))
                        && t.GetCustomAttribute<RemoteServiceAttribute>(true)?.IsEnabled != false)
            .Select(d => d.ImplementationType).ToHashSet();
        services.AddAuthorization();
        services.AddControllers(o =>
            {
                o.Filters.Add(new AbpUnitOfWorkFilter());
                o.Filters.Add(new AbpExceptionFilter());
                o.Conventions.Add(new AbpServiceConvention(served));
            })
            .ConfigureApplicationPartManager(m =>
            {
                foreach (var a in served.Select(t => t.Assembly).Distinct())
                    if (!m.ApplicationParts.OfType<AssemblyPart>().Any(p => p.Assembly == a))
                        m.ApplicationParts.Add(new AssemblyPart(a));
                m.FeatureProviders.Add(new AbpServiceControllerFeatureProvider(served));
            });
        // Controllers come from the container, so app services get their injected properties.
        services.Replace(ServiceDescriptor.Transient<IControllerActivator, ServiceBasedControllerActivator>());
    }
}

public class AbpServiceControllerFeatureProvider(HashSet<Type> served) : ControllerFeatureProvider
{
    protected override bool IsController(TypeInfo t) => served.Contains(t) || base.IsController(t);
}
