// Stand-in for Volo.Abp.Autofac: Autofac as the container, with property injection of unset public service properties.
using System.Collections.Concurrent;
using System.Reflection;
using Autofac;
using Autofac.Core;
using Autofac.Core.Resolving.Pipeline;
using Autofac.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;

namespace Microsoft.Extensions.Hosting;

public static class AbpAutofacHostBuilderExtensions
{
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> InjectableProperties = new();

    public static IHostBuilder UseAutofac(this IHostBuilder hostBuilder)
    {
        return hostBuilder.UseServiceProviderFactory(new AutofacServiceProviderFactory(builder =>
            builder.ComponentRegistryBuilder.Registered += (_, e) =>
                e.ComponentRegistration.PipelineBuilding += (_, pipeline) =>
                    pipeline.Use(PipelinePhase.Activation, MiddlewareInsertionMode.EndOfPhase, (context, next) =>
                    {
                        next(context);
                        InjectProperties(context);
                    })));
    }

    private static void InjectProperties(ResolveRequestContext context)
    {
        var instance = context.Instance;
        if (instance == null)
        {
            return;
        }

        foreach (var property in InjectableProperties.GetOrAdd(instance.GetType(), FindInjectableProperties))
        {
            if (property.GetValue(instance) == null && context.ComponentRegistry.IsRegistered(new TypedService(property.PropertyType)))
            {
                property.SetValue(instance, context.Resolve(property.PropertyType));
            }
        }
    }

    private static PropertyInfo[] FindInjectableProperties(Type type)
    {
        var assembly = type.Assembly.GetName().Name!;
        if (new[] { "Microsoft.", "System.", "Autofac", "AutoMapper" }.Any(assembly.StartsWith))
        {
            return [];
        }

        // This stub injects properties into every component outside the listed framework
        // assemblies, while ABP enables property injection only for implementation types from
        // loaded module assemblies.
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.SetMethod is { IsPublic: true } && p.GetIndexParameters().Length == 0 && !p.PropertyType.IsValueType && p.PropertyType != typeof(string))
            .Where(p => !p.IsDefined(typeof(DisablePropertyInjectionAttribute)))
            .ToArray();
    }
}
