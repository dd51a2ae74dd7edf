// Stand-in for Volo.Abp.Ddd.Application: the application service base and the DDD modules.
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp.Authorization;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.Guids;
using Volo.Abp.Linq;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Settings;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService : IRemoteService
    {
    }

    public abstract class ApplicationService : IApplicationService, ITransientDependency
    {
        private IObjectMapper _objectMapper;
        private IStringLocalizer _localizer;

        public IAbpLazyServiceProvider LazyServiceProvider { get; set; }

        protected Type ObjectMapperContext { get; set; }
        protected Type LocalizationResource { get; set; }

        protected IObjectMapper ObjectMapper => _objectMapper ??= ObjectMapperContext == null
            ? LazyServiceProvider.LazyGetRequiredService<IObjectMapper>()
            : (IObjectMapper)LazyServiceProvider.LazyGetRequiredService(typeof(IObjectMapper<>).MakeGenericType(ObjectMapperContext));

        /// <summary>
        /// When LocalizationResource is unset, this stub passes null to Create, while ABP falls
        /// back to the default localization resource.
        /// </summary>
        protected IStringLocalizer L => _localizer ??= LazyServiceProvider.LazyGetRequiredService<IStringLocalizerFactory>().Create(LocalizationResource);
        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();
        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
        protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();
        protected IClock Clock => LazyServiceProvider.LazyGetRequiredService<IClock>();
        protected ILogger Logger => LazyServiceProvider.LazyGetRequiredService<ILoggerFactory>().CreateLogger(GetType().FullName!);
        protected IAbpAuthorizationService AuthorizationService => LazyServiceProvider.LazyGetRequiredService<IAbpAuthorizationService>();
        protected IUnitOfWorkManager UnitOfWorkManager => LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>();
        protected IUnitOfWork CurrentUnitOfWork => UnitOfWorkManager.Current;
        protected IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();
        protected ISettingProvider SettingProvider => LazyServiceProvider.LazyGetRequiredService<ISettingProvider>();
    }
}

namespace Volo.Abp.Domain
{
    public class AbpDddDomainModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddHttpContextAccessor();
            context.Services.AddDistributedMemoryCache();
            context.Services.AddSingleton(typeof(IDistributedCache<>), typeof(DistributedCache<>));
            context.Services.Replace(ServiceDescriptor.Singleton<IStringLocalizerFactory, JsonStringLocalizerFactory>());
            context.Services.AddSingleton(new AbpHandlerTypes());
            context.Services.AddHostedService<BackgroundJobRunner>();
        }

        public override void PostConfigureServices(ServiceConfigurationContext context)
        {
            var handlerTypes = (AbpHandlerTypes)context.Services.First(x => x.ServiceType == typeof(AbpHandlerTypes)).ImplementationInstance!;
            handlerTypes.Types.AddRange(context.Services.Where(x => !x.IsKeyedService).Select(x => x.ImplementationType)
                .Where(x => x is { IsAbstract: false, IsGenericTypeDefinition: false }).Distinct());
        }
    }
}

namespace Volo.Abp.Application
{
    [DependsOn(typeof(Domain.AbpDddDomainModule), typeof(AbpAuthorizationModule))]
    public class AbpDddApplicationModule : AbpModule
    {
    }
}
