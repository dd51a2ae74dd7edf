/*
 * Wires up the application layer. It declares the modules this one builds on and registers the
 * AutoMapper object mappers, an authorization handler and the close service. It also starts the
 * online state worker once the application initializes.
 */
using DataPipeline.Application.Contracts;
using Jalrizo.Esc.Eventing;
using Hd.AbpFlowable;
using Hd.Coder;
using Hd.EquipmentManagement;
using Hd.Replying;
using Hd.Todo;
using Jalrizo.Esc.Sdk.Contracts;
using Jalrizo.Esc.Sources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Application;
using Volo.Abp.AutoMapper;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Modularity;
using Volo.Abp.SettingManagement;

namespace Jalrizo.Esc;

[DependsOn(
    typeof(AbpSettingManagementDomainModule),
    typeof(EscDomainModule),
    typeof(EscApplicationContractsModule),
    typeof(AbpDddApplicationModule),
    typeof(AbpAutoMapperModule),
    typeof(ReplyingApplicationModule),
    typeof(JalrizoEscSdkContractsModule),
    typeof(DataPipelineApplicationContractsModule),
    typeof(TodoApplicationContractsModule),
    typeof(EquipmentManagementApplicationContractsModule),
    typeof(CoderApplicationContractsModule),
    typeof(AbpFlowableApplicationContractsModule)
)]
public class EscApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // Mappers for both module contexts are registered, so services whose ObjectMapperContext
        // is either module get a mapper.
        context.Services.AddAutoMapperObjectMapper<EscApplicationModule>();
        context.Services.AddAutoMapperObjectMapper<EscDomainModule>();
        // With validation on, every destination member of these maps must be mapped or ignored, or
        // configuration validation fails.
        Configure<AbpAutoMapperOptions>(options => { options.AddMaps<EscApplicationModule>(validate: true); });

        // Registered as a singleton, so one handler instance serves every authorization check.
        context.Services.AddSingleton<IAuthorizationHandler, EventItemAuthorizationHandler>();
        context.Services.AddTransient<IEventItemCloseService, EventItemCloseServiceWithWorkflow>();
    }

    public override async Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        await context.AddBackgroundWorkerAsync<EventSourceOnlineStateWorker>();
    }
}
