/*
 * AddHttpClient registers the IHttpClientFactory that EventingRemoteService uses to create its
 * clients.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace Jalrizo.Esc.Sdk.Contracts;

public class JalrizoEscSdkContractsModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context) => context.Services.AddHttpClient();
}
