// Stand-in for Hd.AbpFlowable: the module; exposes every registered workflow event handler under its handler interface.
using Hd.AbpFlowable.Flowables;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace Hd.AbpFlowable;

public class AbpFlowableApplicationContractsModule : AbpModule
{
    public override void PostConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        foreach (var handler in new[] { typeof(ITaskInstanceCompletedEventHandler), typeof(IProcessInstanceEndEventHandler) })
        {
            var types = services.Where(d => !d.IsKeyedService).Select(d => d.ImplementationType)
                .Where(t => t is { IsAbstract: false } && handler.IsAssignableFrom(t)).Distinct().ToList();
            foreach (var type in types.Where(t => !services.Any(d => !d.IsKeyedService && d.ServiceType == handler && d.ImplementationType == t)))
                services.AddTransient(handler, type);
        }
    }
}
