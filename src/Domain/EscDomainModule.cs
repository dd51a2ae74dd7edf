/*
 * Sets up the domain module on ABP's DDD module and registers IHttpClientFactory. The file also
 * defines permission name constants and localized error descriptions for events.
 * EventingErrorDescriber builds a new ErrorDescription each time a property is read, localizing
 * from EscResource at that moment.
 */
using Hd.AbpExtensions.ErrorCodes;
using Jalrizo.Esc.Localization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain;
using Volo.Abp.Modularity;

namespace Jalrizo.Esc;

[DependsOn(typeof(AbpDddDomainModule))]
public class EscDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context) => context.Services.AddHttpClient();
}

public static class EscPermissions
{
    public const string SettingManagement = "Esc.SettingManagement";

    public static class EventPushItem
    {
        public const string Creation = "Esc.EventPushItem.Creation";
        public const string Edit = "Esc.EventPushItem.Edit";
        public const string Delete = "Esc.EventPushItem.Delete";
    }
}

public class EventingErrorDescriber(IStringLocalizerFactory factory) : ITransientDependency
{
    private readonly IStringLocalizer _l = factory.Create(typeof(EscResource));

    public ErrorDescription EventNotExist => Describe("Error:EventNotExist");
    public ErrorDescription EventPushItemExist => Describe("Error:EventPushItemExist");
    public ErrorDescription EventSourceNotExist => Describe("Error:EventSourceNotExist");
    public ErrorDescription NotAllowedOperate => Describe("Error:NotAllowedOperate");

    /// <summary>
    /// Strips the six-character "Error:" prefix and prepends "Esc.", so "Error:EventNotExist" gets
    /// code "Esc.EventNotExist". The full key still looks up the localized text. Codes must be at
    /// least six characters long.
    /// </summary>
    private ErrorDescription Describe(string code) => new() { Code = "Esc." + code[6..], Description = _l[code] };
}
